/*
 * Turns invoice objects into upload JSON by editing the JSON token tree only, so the model objects
 * keep their original shape. Serialize builds a JToken through a custom contract resolver, which
 * omits zero quantity, rate and discount values on item lines. Tag then runs on the single invoice
 * object, or on each array element when the input is a sequence of TaxInvoiceResponse. It joins
 * address arrays into one comma-separated string and adds IsService and DescriptionHeader. Pairing
 * array elements with invoices by position relies on the sequence giving the same order on its
 * second enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welnovel.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Welnovel.Services
{
    /// <summary>Invoice JSON for the API: blank zero qty/rate/discount, isService + section header,
    /// and multi-line addresses collapsed into one comma-joined string —
    /// done at the JSON level only, the POCOs keep their string-list shape.</summary>
    public static class InvoiceJson
    {
        private static readonly HashSet<string> BlankWhenZero = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase) { "Qty", "Quantity", "Rate", "Discount" };

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new Resolver(),
        };

        public static string Serialize(object o, bool indented = false)
        {
            JToken jt = JToken.FromObject(o, JsonSerializer.Create(Settings));

            // The i-th JSON array element is matched with the i-th invoice of the same sequence,
            // so the order of both enumerations must agree.
            if (o is IEnumerable<TaxInvoiceResponse> list && jt is JArray arr)
            {
                int i = 0;
                foreach (var inv in list)
                    Tag(arr[i++] as JObject, inv);
            }
            else
                Tag(jt as JObject, o as TaxInvoiceResponse);

            return jt.ToString(indented ? Formatting.Indented : Formatting.None);
        }

        private static void ToAddressString(JObject o, string name)
        {
            if (!(o[name] is JArray arr)) return;
            // Each entry is trimmed, null counts as empty, and empty entries are dropped, so
            // ["Line A ", null, "", "Line B"] becomes "Line A, Line B"; a value that is not an
            // array, or is missing, stays as it is.
            o[name] = string.Join(", ", arr.Select(a => ((string)a ?? "").Trim()).Where(x => x.Length > 0));
        }

        private static void Tag(JObject j, TaxInvoiceResponse inv)
        {
            if (j == null || inv == null) return;
            // Counts as a service invoice only when there is at least one item and every item has
            // Qty 0 and Rate 0; an empty or null item list, or a single item with Qty 2, gives
            // goods.
            bool isSvc = inv.Items != null && inv.Items.Count > 0
                && inv.Items.All(x => x.Qty == 0 && x.Rate == 0);

            ToAddressString(j, "PartyAddress");
            ToAddressString(j, "ConsigneeAddress");
            if (j["Company"] is JObject comp)
            {
                ToAddressString(comp, "Address");
                if (comp["Banks"] is JArray banks)
                    foreach (JObject b in banks.OfType<JObject>())
                        ToAddressString(b, "Address");
            }

            j["IsService"] = isSvc;
            j["DescriptionHeader"] = isSvc ? "Description of Services" : "Description of Goods";
        }

        private class Resolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member,
                MemberSerialization ms)
            {
                var p = base.CreateProperty(member, ms);
                // Applies only to decimal properties declared on TaxInvoiceItem whose JSON name is
                // in BlankWhenZero, matched without regard to case.
                if (p.DeclaringType == typeof(TaxInvoiceItem)
                    && p.PropertyType == typeof(decimal)
                    && BlankWhenZero.Contains(p.PropertyName))
                {
                    // The value provider is captured here so the predicate reads the same member
                    // later, once per instance.
                    var vp = p.ValueProvider;
                    p.ShouldSerialize = inst =>
                    {
                        object v = vp.GetValue(inst);
                        // Only an exact decimal zero suppresses the property, and 0.00m compares
                        // equal to 0, so it is also left out.
                        return !(v is decimal d) || d != 0;
                    };
                }
                return p;
            }
        }
    }
}

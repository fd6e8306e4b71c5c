/*
 * Fetches stock items from the server at TallyUrl and builds a case-insensitive, name-keyed lookup
 * of HSN code, base units and GST rate. GetHsnMasterAsync posts an XML export envelope through
 * PostToTallyAsync and sanitises the reply with CleanTallyXml. It then reads each STOCKITEM node
 * with GetDeepInnerText. When the HSN fields are blank or hold a placeholder, ExtractHsnFromText
 * searches the parent group name and then the item name, and the code falls back to "PENDING". The
 * helpers are static and keep no state.
 */
using Welnovel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    public class HsnService
    {
        private const string TallyUrl = "http://localhost:9000";

        public static async Task<Dictionary<string, StockItemMasterModel>> GetHsnMasterAsync(string companyName)
        {
            // Case-insensitive keys put "Bolt" and "BOLT" on one entry. A later STOCKITEM with the
            // same name overwrites the earlier one at the assignment below.
            var hsnDict = new Dictionary<string, StockItemMasterModel>(StringComparer.OrdinalIgnoreCase);
            
            // The company name is escaped before interpolation, so an & or < in it cannot break
            // the envelope. The collection requests only the fields read further down.
            string envelopeXml = $@"
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>StockItemColl</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        <SVCURRENTCOMPANY>{EscapeXml(companyName)}</SVCURRENTCOMPANY>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""StockItemColl"">
            <TYPE>StockItem</TYPE>
            <NATIVEMETHOD>Name</NATIVEMETHOD>
            <NATIVEMETHOD>BaseUnits</NATIVEMETHOD>
            <NATIVEMETHOD>GSTHSNName</NATIVEMETHOD>
            <NATIVEMETHOD>GSTHSNCode</NATIVEMETHOD>
            <NATIVEMETHOD>HSNCode</NATIVEMETHOD>
            <NATIVEMETHOD>GSTRate</NATIVEMETHOD>
            <NATIVEMETHOD>Parent</NATIVEMETHOD>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

            string xml = CleanTallyXml(await PostToTallyAsync(envelopeXml));
            
            try {
                // A copy of the sanitised reply is written beside the executable. Any failure
                // while writing it is swallowed, so the sync carries on.
                System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hsn_master_sync.xml"), xml);
            } catch { }

            if (string.IsNullOrWhiteSpace(xml)) return hsnDict;

            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var stockNodes = doc.SelectNodes("//STOCKITEM");

            if (stockNodes != null)
            {
                foreach (XmlNode node in stockNodes)
                {
                    string name = GetDeepInnerText(node, "NAME")?.Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // The first non-blank of the three fields wins, in this order.
                    // GetDeepInnerText returns null for blank text, so the ?? chain skips empty
                    // elements.
                    string hsn = GetDeepInnerText(node, "GSTHSNNAME") ?? GetDeepInnerText(node, "GSTHSNCODE") ?? GetDeepInnerText(node, "HSNCODE");
                    
                    // Filter out common Tally placeholders
                    if (string.IsNullOrWhiteSpace(hsn) || hsn.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0 || hsn.IndexOf("Not Applicable", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Try to extract HSN from the Parent group name
                        hsn = ExtractHsnFromText(GetDeepInnerText(node, "PARENT"));
                    }
                    
                    // The second fallback looks for a code inside the item name itself. For
                    // example, "Cable 8544 Red" gives "8544".
                    if (string.IsNullOrWhiteSpace(hsn))
                        hsn = ExtractHsnFromText(name);
                    
                    // Items with no code anywhere still get an entry marked "PENDING", so callers
                    // can find them by name.
                    if (string.IsNullOrWhiteSpace(hsn)) hsn = "PENDING";
                    
                    string units = GetDeepInnerText(node, "BASEUNITS");
                    decimal rate = ParseDecimal(GetDeepInnerText(node, "GSTRATE"));

                    hsnDict[name] = new StockItemMasterModel {
                        Name = name,
                        HsnCode = hsn.Trim(),
                        BaseUnits = units,
                        GstRate = rate
                    };
                }
            }

            LogService.Log($"[HSN Sync] Fetched {hsnDict.Count} items from Master.");
            return hsnDict;
        }

        /// <summary>
        /// Returns the first standalone run of exactly 4, 6 or 8 digits, or null. The lookarounds
        /// reject runs that sit inside longer numbers. "Group 85441100" gives "85441100". "Ref
        /// 12345" gives null because five digits match no length. "Ref 123456789" gives null
        /// because every candidate touches another digit.
        /// </summary>
        private static string ExtractHsnFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();
            
            var match = Regex.Match(text, @"(?<!\d)(\d{4}|\d{6}|\d{8})(?!\d)");
            if (match.Success) return match.Groups[1].Value;
            
            return null;
        }


        private static async Task<string> PostToTallyAsync(string xml)
        {
            // Each call builds its own client with a two-minute timeout, and a slower reply
            // surfaces as a cancellation exception. The body passes through
            // QueueTallyGateway.FixAmpersands before it is sent.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
            using (var content = new StringContent(QueueTallyGateway.FixAmpersands(xml), Encoding.UTF8, "text/xml"))
            {
                var res = await client.PostAsync(TallyUrl, content);
                // A non-success status throws HttpRequestException, which is not caught in
                // GetHsnMasterAsync.
                res.EnsureSuccessStatusCode();
                return await res.Content.ReadAsStringAsync();
            }
        }

        private static string CleanTallyXml(string raw) => TallyXml.Sanitize(raw);

        private static string GetDeepInnerText(XmlNode parent, string childName)
        {
            if (parent == null) return null;
            var node = parent.SelectSingleNode($".//{childName}");
            if (node != null && !string.IsNullOrWhiteSpace(node.InnerText)) return node.InnerText.Trim();
            return null;
        }

        /// <summary>
        /// Every character except digits, '.', '-' and '+' is stripped before an invariant-culture
        /// parse. So "18 %" becomes 18 and "12.5%" becomes 12.5. Text that still fails, such as
        /// "1.2.3", gives 0, as does blank input.
        /// </summary>
        private static decimal ParseDecimal(string s) {
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            // Keep only numeric characters before parsing
            if (decimal.TryParse(new string(s.Where(c => char.IsDigit(c) || c == '.' || c == '-' || c == '+').ToArray()), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var res)) return res;
            return 0m;
        }

        private static string EscapeXml(string value)
        {
            return System.Security.SecurityElement.Escape(value);
        }
    }
}

/*
 * Turns an XML voucher export into ledger lines for one target ledger, which is the input that
 * LedgerReport.Generate prints. Parse keeps only vouchers that post to the target and skips
 * proforma and optional types. For each kept voucher it emits one LedgerLine per other leg, with
 * the date, type and number only on the first of those lines. The sign of the target's own amount
 * decides whether a voucher's lines are debits or credits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Welnovel.Services
{
    /// <summary>Single ledger row for the Ledger Account PDF.</summary>
    public class LedgerLine
    {
        public DateTime? Date { get; set; }
        public string    VchType { get; set; }
        public string    VoucherNumber { get; set; }
        public string    Particulars { get; set; }
        public decimal   Debit { get; set; }
        public decimal   Credit { get; set; }
    }

    public static class LedgerVoucherParser
    {
        public static List<LedgerLine> Parse(string xml, string targetLedger)
        {
            var lines = new List<LedgerLine>();
            // Blank input returns an empty list without parsing. Malformed XML, even after
            // sanitising, throws from LoadXml.
            if (string.IsNullOrWhiteSpace(xml)) return lines;

            var doc = new XmlDocument();
            doc.LoadXml(TallyXml.Sanitize(xml));
            var vouchers = doc.SelectNodes("//VOUCHER");
            if (vouchers == null || vouchers.Count == 0) return lines;

            // A null target becomes "", which matches only legs whose LEDGERNAME is missing or
            // empty.
            string targetTrim = (targetLedger ?? "").Trim();

            foreach (XmlNode v in vouchers)
            {
                DateTime? date = null;
                var dn = v.SelectSingleNode("DATE");
                // DATE must be exactly yyyyMMdd. Anything else leaves the date null, and the
                // report row prints without one.
                if (dn != null && DateTime.TryParseExact(dn.InnerText.Trim(), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    date = d;

                var vchType = v.SelectSingleNode("VOUCHERTYPENAME")?.InnerText?.Trim() ?? "";

                // Skip proforma and optional vouchers — they don't affect actual ledger balances
                if (vchType.IndexOf("Proforma", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    vchType.IndexOf("Perfoma", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    vchType.IndexOf("Performa", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    vchType.IndexOf("Optional", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                string vchNumber = v.SelectSingleNode("VOUCHERNUMBER")?.InnerText?.Trim() ?? "";

                var entries = v.SelectNodes("ALLLEDGERENTRIES.LIST");
                if (entries == null || entries.Count == 0) continue;

                var legs = new List<Tuple<string, decimal>>();
                bool sawTarget = false;
                bool targetDebit = false;

                foreach (XmlNode le in entries)
                {
                    string ln = le.SelectSingleNode("LEDGERNAME")?.InnerText?.Trim() ?? "";
                    decimal amt = 0;
                    // A missing or unparsable AMOUNT leaves amt at 0.
                    decimal.TryParse(le.SelectSingleNode("AMOUNT")?.InnerText?.Trim(),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out amt);
                    legs.Add(Tuple.Create(ln, amt));

                    if (string.Equals(ln, targetTrim, StringComparison.OrdinalIgnoreCase))
                    {
                        sawTarget = true;
                        // A negative amount on the target leg marks the whole voucher as a debit.
                        // If the target appears on several legs, the last one decides.
                        targetDebit = amt < 0;
                    }
                }

                if (!sawTarget) continue;

                bool first = true;
                foreach (var leg in legs)
                {
                    if (string.Equals(leg.Item1, targetTrim, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Each other leg contributes its own magnitude on the side chosen by the
                    // target. For example, target -1,000 with legs Sales 800 and Tax 200 gives two
                    // debit lines, 800 and 200. A voucher whose only leg is the target yields no
                    // lines.
                    decimal mag = Math.Abs(leg.Item2);

                    lines.Add(new LedgerLine
                    {
                        Date = first ? date : (DateTime?)null,
                        VchType = first ? vchType : null,
                        VoucherNumber = first ? vchNumber : null,
                        Particulars = leg.Item1,
                        Debit = targetDebit ? mag : 0m,
                        Credit = !targetDebit ? mag : 0m
                    });
                    first = false;
                }
            }

            return lines;
        }
    }
}

/*
 * Turns voucher XML into register data for one chosen ledger, in two shapes. Parse gives flat rows
 * where the other legs land on the side of the chosen ledger's own sign. ParseVouchers gives
 * one netted block per voucher with a breakup and an invoice value, and uses IsDebitEntry to pick
 * each leg's side. Both pass the text through TallyXml.Sanitize before loading, drop vouchers
 * whose type name contains Proforma, Perfoma, Performa or Optional, and skip vouchers that never
 * name the ledger. RebuildWithExplodedRows instead walks a flat stream of DSPVCH cells, carrying date,
 * type, account and side from cell to cell, so those cells must arrive in report order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Welnovel.Services
{
    /// <summary>
    /// One row of the Ledger Register. Date/VchType/VoucherNumber are
    /// filled only on the first row of a voucher block.
    /// </summary>
    public class LedgerLine
    {
        /// <summary>
        /// Null on every row after the first of a voucher, and also when the voucher DATE is
        /// missing or not in yyyyMMdd form.
        /// </summary>
        public DateTime? Date { get; set; }
        public string VchType { get; set; }
        public string VoucherNumber { get; set; }
        public string Particulars { get; set; }
        /// <summary>
        /// Rows built here hold absolute amounts, so the column, not the sign, tells the side.
        /// </summary>
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }

    /// <summary>
    /// Converts the Tally voucher XML into rows for the register view, seen from
    /// the selected ledger. Proforma/Perfoma/Performa/Optional vouchers are skipped.
    /// </summary>
    public static class LedgerVoucherParser
    {
        /// <summary>
        /// Blank input gives an empty list; exceptions from loading the XML are not caught and
        /// reach the caller.
        /// </summary>
        public static List<LedgerLine> Parse(string xml, string targetLedger)
        {
            var lines = new List<LedgerLine>();
            if (string.IsNullOrWhiteSpace(xml)) return lines;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(TallyXml.Sanitize(xml));

            // The "//VOUCHER" path finds VOUCHER elements at any depth, so whatever envelope wraps
            // them does not matter.
            XmlNodeList vouchers = doc.SelectNodes("//VOUCHER");
            if (vouchers == null || vouchers.Count == 0) return lines;

            // A null ledger becomes an empty string. Both sides are trimmed and compared
            // case-insensitively, so "cash " matches a leg named "CASH".
            string target = (targetLedger ?? "").Trim();

            foreach (XmlNode v in vouchers)
            {
                // Parse the date once per voucher.
                DateTime? date = null;
                XmlNode dtNode = v.SelectSingleNode("DATE");
                if (dtNode != null
                    && DateTime.TryParseExact(dtNode.InnerText.Trim(), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                    date = parsed;

                string vchType = v.SelectSingleNode("VOUCHERTYPENAME")?.InnerText?.Trim() ?? "";
                if (IsProformaOrOptional(vchType)) continue;

                string vchNo = v.SelectSingleNode("VOUCHERNUMBER")?.InnerText?.Trim() ?? "";

                // The full ledger entries; the sign of the selected ledger's own
                // amount decides whether the other legs go to debit or credit.
                XmlNodeList allEntries = v.SelectNodes("ALLLEDGERENTRIES.LIST");
                // A voucher without ALLLEDGERENTRIES.LIST produces no rows.
                if (allEntries == null || allEntries.Count == 0) continue;

                var parts = new List<Tuple<string, decimal>>();
                bool found = false;
                bool selectedIsDebit = false;

                foreach (XmlNode le in allEntries)
                {
                    string lname = le.SelectSingleNode("LEDGERNAME")?.InnerText?.Trim() ?? "";
                    // A missing or unparsable AMOUNT leaves amt at 0, so that leg still yields a
                    // row with 0 in both columns.
                    decimal.TryParse(le.SelectSingleNode("AMOUNT")?.InnerText?.Trim(),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amt);

                    parts.Add(Tuple.Create(lname, amt));
                    if (string.Equals(lname, target, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        // A negative amount means the ledger was debited, and every other leg is
                        // then shown as a debit. For example, Cash at -500 and Sales at 500 with
                        // target Cash gives one row "Sales" with Debit 500. If the ledger appears
                        // on several legs, the last one's sign decides the whole voucher.
                        selectedIsDebit = amt < 0;
                    }
                }
                if (!found) continue;

                bool headerWritten = false;
                foreach (var p in parts)
                {
                    // All legs of the chosen ledger itself are left out, so a voucher whose legs
                    // all belong to it adds no rows.
                    if (string.Equals(p.Item1, target, StringComparison.OrdinalIgnoreCase)) continue;

                    decimal abs = Math.Abs(p.Item2);
                    lines.Add(new LedgerLine
                    {
                        Date = headerWritten ? null : date,
                        VchType = headerWritten ? null : vchType,
                        VoucherNumber = headerWritten ? null : vchNo,
                        Particulars = p.Item1,
                        Debit = selectedIsDebit ? abs : 0,
                        Credit = selectedIsDebit ? 0 : abs
                    });
                    // Only the first emitted row of each voucher carries date, type and number;
                    // later rows leave them null so the voucher reads as one block.
                    headerWritten = true;
                }
            }

            return lines;
        }

        /// <summary>
        /// Proforma and optional vouchers post to no ledger, so both parsers skip them. This is a
        /// substring test, so any type name that merely contains one of these words is skipped as
        /// well.
        /// </summary>
        private static bool IsProformaOrOptional(string type)
            => type.IndexOf("Proforma", StringComparison.OrdinalIgnoreCase) >= 0
               || type.IndexOf("Perfoma", StringComparison.OrdinalIgnoreCase) >= 0
               || type.IndexOf("Performa", StringComparison.OrdinalIgnoreCase) >= 0
               || type.IndexOf("Optional", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Reads the debit/credit side from ISDEEMEDPOSITIVE. A missing element falls
        /// back on the sign convention (negative amount = debited).
        /// </summary>
        private static bool IsDebitEntry(XmlNode entry, decimal amount)
        {
            string dp = entry.SelectSingleNode("ISDEEMEDPOSITIVE")?.InnerText?.Trim();
            if (string.Equals(dp, "Yes", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(dp, "No", StringComparison.OrdinalIgnoreCase)) return false;
            // With no usable flag, a zero amount counts as a credit.
            return amount < 0;
        }

        /// <summary>
        /// Builds one block per voucher that touches the selected ledger. The
        /// selected ledger's debits and credits are netted into the block amount;
        /// the other legs become the particulars (one name, or "(as per details)"
        /// with a breakup). Blocks with a zero net are dropped.
        /// </summary>
        public static List<LedgerVoucherBlock> ParseVouchers(string xml, string targetLedger)
        {
            var blocks = new List<LedgerVoucherBlock>();
            // Blank input gives an empty list; load errors propagate as in Parse.
            if (string.IsNullOrWhiteSpace(xml)) return blocks;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(TallyXml.Sanitize(xml));
            XmlNodeList vouchers = doc.SelectNodes("//VOUCHER");
            if (vouchers == null || vouchers.Count == 0) return blocks;

            string target = (targetLedger ?? "").Trim();

            foreach (XmlNode v in vouchers)
            {
                string type = v.SelectSingleNode("VOUCHERTYPENAME")?.InnerText?.Trim() ?? "";
                if (IsProformaOrOptional(type)) continue;

                DateTime? date = null;
                XmlNode dtNode = v.SelectSingleNode("DATE");
                if (dtNode != null && DateTime.TryParseExact(dtNode.InnerText.Trim(), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)) date = parsed;

                string vchNo = v.SelectSingleNode("VOUCHERNUMBER")?.InnerText?.Trim() ?? "";
                // Null when NARRATION is absent, unlike the other text fields, which default to
                // "".
                string narration = v.SelectSingleNode("NARRATION")?.InnerText?.Trim();

                // ALLLEDGERENTRIES lists every ledger the voucher posts to.
                XmlNodeList legs = v.SelectNodes("ALLLEDGERENTRIES.LIST");
                if (legs == null || legs.Count == 0) continue;

                bool hasTarget = false;
                decimal dr = 0m, crAmt = 0m;
                var parts = new List<LedgerBreakup>();
                // Legs of the chosen ledger are summed per side into dr and crAmt. Every other leg
                // goes into parts with its absolute amount and its side.
                foreach (XmlNode le in legs)
                {
                    string name = le.SelectSingleNode("LEDGERNAME")?.InnerText?.Trim() ?? "";
                    decimal.TryParse(le.SelectSingleNode("AMOUNT")?.InnerText?.Trim(),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amt);
                    // Credit/debit from ISDEEMEDPOSITIVE ("Yes"/"No"), falling back on
                    // the sign of the amount.
                    bool legDebit = IsDebitEntry(le, amt);
                    decimal absAmt = Math.Abs(amt);

                    if (string.Equals(name, target, StringComparison.OrdinalIgnoreCase))
                    {
                        hasTarget = true;
                        if (legDebit) dr += absAmt; else crAmt += absAmt;
                    }
                    else parts.Add(new LedgerBreakup { Name = name, Amount = absAmt, IsDebit = legDebit });
                }
                if (!hasTarget) continue;

                // Net the selected ledger's sides into a single debit or credit.
                decimal net = dr - crAmt;
                // For example, dr 1000 and crAmt 200 give net 800, a debit block of 800. dr 300
                // and crAmt 300 net to zero, and the voucher is dropped.
                if (net == 0m) continue;

                var block = new LedgerVoucherBlock
                {
                    Date = date,
                    VchType = type,
                    VoucherNumber = vchNo,
                    IsDebit = net > 0m,
                    Amount = Math.Abs(net),
                    Narration = narration
                };

                // Invoice value: credit legs less the non-TDS debit legs, only on a
                // debit block and only when positive.
                decimal lineCr = parts.Where(c => !c.IsDebit).Sum(c => c.Amount);
                // TDS legs are found by a case-insensitive substring in the name. Example: credit
                // Sales 1000, debit "TDS Payable" 100 and debit Discount 50 give lineCr 1000,
                // lineDr 50 and invoice value 950 on a debit block; a credit block always gets 0.
                decimal lineDr = parts.Where(c => c.IsDebit && c.Name.IndexOf("TDS", StringComparison.OrdinalIgnoreCase) < 0).Sum(c => c.Amount);
                block.InvoiceValue = block.IsDebit && (lineCr - lineDr) > 0m ? (lineCr - lineDr) : 0m;

                // With exactly one other leg, its name becomes the particulars. With none or
                // several, the block reads "(as per details)" and carries every other leg as
                // Breakup, so the breakup is empty when only the chosen ledger's legs exist.
                if (parts.Count == 1)
                {
                    block.Particulars = parts[0].Name;
                }
                else
                {
                    block.Particulars = "(as per details)";
                    block.Breakup = parts;
                }

                // Blocks are gathered in document order. The OrderBy that follows is stable, so
                // vouchers sharing a date keep that order.
                blocks.Add(block);
            }

            // Sort by date; undated blocks come first.
            return blocks.OrderBy(b => b.Date ?? DateTime.MinValue).ToList();
        }

        /// <summary>
        /// Rebuilds the rows from the flat stream of DSPVCH* cells under the document
        /// element: each DSPVCHCRAMT closes a ledger-account row and each
        /// DSPVCHEXPLVALUE adds an explosion row on the side of the preceding header.
        /// </summary>
        private static List<LedgerLine> RebuildWithExplodedRows(XmlDocument doc)
        {
            // Date and vchType persist until replaced. Account, the two amounts and headerIsDebit
            // reset at each DSPVCHLEDACCOUNT. pending holds the last explosion account, and first
            // marks that the next row opens a voucher. These rows never set VoucherNumber.
            var lines = new List<LedgerLine>();
            DateTime? date = null;
            string vchType = null;
            string account = null;
            decimal debit = 0, credit = 0;
            bool? headerIsDebit = null;
            string pending = null;
            bool first = true;

            // Only direct children of the document element are read, in order; deeper nodes are
            // reached only through DSPVCHEXPLVALUE's own children.
            var children = doc.DocumentElement.ChildNodes.Cast<XmlNode>().ToList();
            for (int i = 0; i < children.Count; i++)
            {
                XmlNode n = children[i];
                switch (n.Name)
                {
                    case "DSPVCHDATE":
                        if (!string.IsNullOrWhiteSpace(n.InnerText))
                        {
                            // DateTime.TryParse here uses the current culture. Unparsable text
                            // leaves date null but still starts a new voucher, while a blank
                            // DSPVCHDATE keeps the previous date and block going.
                            date = DateTime.TryParse(n.InnerText, out DateTime d) ? (DateTime?)d : null;
                            first = true;
                        }
                        break;

                    case "DSPVCHLEDACCOUNT":
                        account = n.InnerText;
                        // Amounts clear per account, so a debit cell and a credit cell under the
                        // same account both land on that account's one row.
                        debit = 0; credit = 0;
                        headerIsDebit = null;
                        break;

                    case "DSPVCHTYPE":
                        vchType = n.InnerText;
                        break;

                    case "DSPVCHDRAMT":
                        // A blank debit cell keeps the values already held.
                        if (string.IsNullOrWhiteSpace(n.InnerText)) break;
                        debit = ParseDec(n.InnerText);
                        headerIsDebit = true;
                        break;
                    case "DSPVCHCRAMT":
                        if (!string.IsNullOrWhiteSpace(n.InnerText))
                        {
                            credit = ParseDec(n.InnerText);
                            headerIsDebit = false;
                        }
                        // The "(as per details)" header emits no row of its own. It only records
                        // the side its explosion rows take, and first stays true so the first
                        // explosion row gets the date and type.
                        if (account == "(as per details)") break;

                        // The row is written on DSPVCHCRAMT even when that cell is blank, so for
                        // each account the debit cell must come before the credit cell.
                        lines.Add(new LedgerLine
                        {
                            Date = first ? date : null,
                            VchType = first ? vchType : null,
                            Particulars = account,
                            Debit = Math.Abs(debit),
                            Credit = Math.Abs(credit)
                        });
                        first = false;
                        break;

                    case "DSPVCHEXPLACCOUNT":
                        pending = n.InnerText;
                        break;
                    case "DSPVCHEXPLVALUE":
                        decimal explDr = ParseDec(n.SelectSingleNode("DSPVCHEXPLDRAMTEXCELEXPORT")?.InnerText);
                        decimal explCr = ParseDec(n.SelectSingleNode("DSPVCHEXPLCRAMTEXCELEXPORT")?.InnerText);
                        
                        // The debit export wins when it is non-zero; for example, a blank debit
                        // and a credit of "250" give 250.
                        decimal explAmt = Math.Abs(explDr != 0 ? explDr : explCr);

                        // The side comes from the last header amount: after a debit header,
                        // explosion rows are debits. With no header amount seen (headerIsDebit
                        // null), both columns are 0.
                        lines.Add(new LedgerLine
                        {
                            Date = first ? date : null,
                            VchType = first ? vchType : null,
                            Particulars = pending,
                            Debit = headerIsDebit == true ? explAmt : 0,
                            Credit = headerIsDebit == false ? explAmt : 0
                        });
                        first = false;
                        break;
                }
            }
            return lines;
        }

        private static decimal ParseDec(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // NumberStyles.Any with the invariant culture reads "1,234.50" as 1234.50 and "(50)"
            // as -50; blank or unparsable text gives 0.
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v) ? v : 0;
        }
    }
}

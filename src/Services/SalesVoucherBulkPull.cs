/*
 * Fetches every sales voucher for one company and date range from the accounting package with a
 * single export request, and turns the XML reply into SvVoucher objects. PullAllAsync builds the
 * envelope with BuildRequest, sends it through a caller-supplied post delegate, and hands any
 * non-blank reply to Parse. Parse cleans the text with TallyXml.Sanitize and reads each VOUCHER
 * element through small helpers: TextOf gives trimmed text or null, DecimalOf and NumPart give
 * decimals, DateOf gives dates and Yes gives flags. Absent or unparseable values become null, 0 or
 * the default date rather than errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace Welnovel.Services
{
    /// <summary>
    /// One accounting entry of a voucher; Amount keeps the sign exactly as it appears in the XML.
    /// </summary>
    public class SvLedgerLine
    {
        public string Ledger { get; set; }
        public decimal Amount { get; set; }
        public bool IsDeemedPositive { get; set; }
        public bool IsPartyLedger { get; set; }
        /// <summary>
        /// Parse tries BASICRATEOFINVOICETAX first and then RATEOFINVOICETAX; the rate is 0 when
        /// neither has parseable text.
        /// </summary>
        public decimal TaxRate { get; set; }           // from RATEOFINVOICETAX, when present
        /// <summary>
        /// Trimmed BILLALLOCATIONS names in document order; the list stays empty when the entry has
        /// none.
        /// </summary>
        public List<string> BillRefs { get; set; } = new List<string>();
    }

    /// <summary>
    /// One inventory entry; Qty and Unit are both split from the same raw quantity text.
    /// </summary>
    public class SvStockLine
    {
        public string Item { get; set; }
        public string Description { get; set; }
        public decimal Qty { get; set; }
        public string Unit { get; set; }
        public decimal Rate { get; set; }
        public decimal Amount { get; set; }
        public decimal DiscountPct { get; set; }
        public string Godown { get; set; }
        public string Batch { get; set; }
        public string SalesLedger { get; set; }        // ledger of the item's accounting allocation
    }

    /// <summary>
    /// Header fields, ledger lines, stock lines and UDF values of one voucher, filled by Parse.
    /// </summary>
    public class SvVoucher
    {
        public string MasterId { get; set; }           // REMOTEID, else MASTERID
        public string VoucherType { get; set; }
        public string VoucherNumber { get; set; }
        /// <summary>
        /// The default DateTime when DATE is missing or not in the yyyyMMdd format.
        /// </summary>
        public DateTime Date { get; set; }
        public string Reference { get; set; }
        public DateTime? ReferenceDate { get; set; }
        public string PartyName { get; set; }
        public string PartyGstin { get; set; }
        public string PlaceOfSupply { get; set; }
        public string BuyerState { get; set; }
        public List<string> BuyerAddress { get; set; } = new List<string>();
        public string ConsigneeName { get; set; }
        public string Narration { get; set; }
        public string VehicleNo { get; set; }
        public string DispatchDocNo { get; set; }
        public string Irn { get; set; }
        public bool IsInvoice { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsOptional { get; set; }
        /// <summary>
        /// Taken from the first party-ledger line with a non-zero amount; stays 0 when there is no
        /// such line.
        /// </summary>
        public decimal Amount { get; set; }            // voucher AMOUNT (party ledger), absolute
        public List<SvLedgerLine> Ledgers { get; set; } = new List<SvLedgerLine>();
        public List<SvStockLine> Items { get; set; } = new List<SvStockLine>();
        /// <summary>
        /// Keyed by element name with its case kept; a repeated tag overwrites the earlier value.
        /// </summary>
        public Dictionary<string, string> Udf { get; set; } = new Dictionary<string, string>(); // raw UDF_ tags
    }

    /// <summary>
    /// Bulk Sales Voucher pull from TallyPrime.
    ///
    /// One export request declares an inline collection of all Sales vouchers (NATIVEMETHOD=*)
    /// for the given company and date range; the response is parsed into SvVoucher objects
    /// with their ledger entries, inventory entries and raw UDF_ tags. MasterId is the
    /// voucher's REMOTEID attribute, falling back to MASTERID.
    /// </summary>
    public static class SalesVoucherBulkPull
    {
        /// <summary>
        /// The company name is XML-escaped before insertion, and both dates are written as
        /// eight-digit yyyyMMdd with the time of day dropped.
        /// </summary>
        public static string BuildRequest(string company, DateTime from, DateTime to)
        {
            return "<ENVELOPE>"
                 + "<HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE>"
                 + "<ID>FcAllSalesVouchers</ID></HEADER>"
                 + "<BODY><DESC><STATICVARIABLES>"
                 + "<SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>"
                 + "<SVCURRENTCOMPANY>" + System.Security.SecurityElement.Escape(company) + "</SVCURRENTCOMPANY>"
                 + "<SVFROMDATE>" + from.ToString("yyyyMMdd") + "</SVFROMDATE>"
                 + "<SVTODATE>" + to.ToString("yyyyMMdd") + "</SVTODATE>"
                 + "</STATICVARIABLES><TDL><TDLMESSAGE>"
                 + @"<COLLECTION NAME=""FcAllSalesVouchers"" ISMODIFY=""No"">"
                 + "<TYPE>Voucher</TYPE><CHILDOF>Sales</CHILDOF><BELONGSTO>Yes</BELONGSTO>"
                 + "<NATIVEMETHOD>*</NATIVEMETHOD>"
                 + "</COLLECTION>"
                 + "</TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";
        }

        /// <summary>
        /// A null or whitespace reply gives an empty list without logging; exceptions from post or
        /// Parse pass to the caller.
        /// </summary>
        public static async Task<List<SvVoucher>> PullAllAsync(Func<string, Task<string>> post,
            string company, DateTime from, DateTime to)
        {
            string resp = await post(BuildRequest(company, from, to));
            if (string.IsNullOrWhiteSpace(resp)) return new List<SvVoucher>();
            LogService.Log("[SalesPull] response " + resp.Length + " chars");

            return Parse(resp);
        }

        public static List<SvVoucher> Parse(string rawXml)
        {
            var doc = new XmlDocument();
            // LoadXml throws XmlException if the text is still not well-formed after sanitizing.
            doc.LoadXml(TallyXml.Sanitize(rawXml));

            var list = new List<SvVoucher>();
            // "//VOUCHER" matches vouchers at any depth, in document order.
            foreach (XmlNode n in doc.SelectNodes("//VOUCHER"))
            {
                var v = new SvVoucher
                {
                    MasterId = Attr(n, "REMOTEID") ?? TextOf(n, "MASTERID"),
                    VoucherType = TextOf(n, "VOUCHERTYPENAME"),
                    VoucherNumber = TextOf(n, "VOUCHERNUMBER"),
                    Date = DateOf(TextOf(n, "DATE")) ?? default,
                    Reference = TextOf(n, "REFERENCE"),
                    ReferenceDate = DateOf(TextOf(n, "REFERENCEDATE")),
                    PartyName = TextOf(n, "PARTYLEDGERNAME") ?? TextOf(n, "PARTYNAME"),
                    PartyGstin = TextOf(n, "PARTYGSTIN"),
                    PlaceOfSupply = TextOf(n, "PLACEOFSUPPLY"),
                    BuyerState = TextOf(n, "STATENAME"),
                    ConsigneeName = TextOf(n, "BASICBUYERNAME"),
                    Narration = TextOf(n, "NARRATION"),
                    VehicleNo = TextOf(n, "BASICSHIPVESSELNO"),
                    DispatchDocNo = TextOf(n, "BASICSHIPDOCUMENTNO"),
                    Irn = TextOf(n, "IRN"),
                    IsInvoice = Yes(TextOf(n, "ISINVOICE")),
                    IsCancelled = Yes(TextOf(n, "ISCANCELLED")),
                    IsOptional = Yes(TextOf(n, "ISOPTIONAL")),
                };
                // Lines are trimmed but kept even when empty, so blank address lines stay in the
                // list.
                foreach (XmlNode a in n.SelectNodes("ADDRESS.LIST/ADDRESS"))
                    v.BuyerAddress.Add(a.InnerText.Trim());

                // The XPath union returns both entry list kinds merged in document order.
                foreach (XmlNode l in n.SelectNodes("ALLLEDGERENTRIES.LIST | LEDGERENTRIES.LIST"))
                {
                    var line = new SvLedgerLine
                    {
                        Ledger = TextOf(l, "LEDGERNAME"),
                        Amount = DecimalOf(TextOf(l, "AMOUNT")),
                        IsDeemedPositive = Yes(TextOf(l, "ISDEEMEDPOSITIVE")),
                        IsPartyLedger = Yes(TextOf(l, "ISPARTYLEDGER")),
                        TaxRate = DecimalOf(TextOf(l, "BASICRATEOFINVOICETAX.LIST/BASICRATEOFINVOICETAX"
                                      ) ?? TextOf(l, "RATEOFINVOICETAX")),
                    };
                    foreach (XmlNode b in l.SelectNodes("BILLALLOCATIONS.LIST/NAME"))
                        line.BillRefs.Add(b.InnerText.Trim());
                    v.Ledgers.Add(line);
                    // For example, a party line of -5000 sets Amount to 5000, and later party
                    // lines are ignored once Amount is non-zero.
                    if (line.IsPartyLedger && v.Amount == 0) v.Amount = Math.Abs(line.Amount);
                }

                foreach (XmlNode it in n.SelectNodes("ALLINVENTORYENTRIES.LIST | INVENTORYENTRIES.LIST"))
                {
                    string item = TextOf(it, "STOCKITEMNAME");
                    // Entries without a stock item name are skipped entirely.
                    if (string.IsNullOrWhiteSpace(item)) continue;
                    // BILLEDQTY is preferred over ACTUALQTY; text such as "84 Pcs" gives Qty 84
                    // and Unit "Pcs".
                    string qtyRaw = TextOf(it, "BILLEDQTY") ?? TextOf(it, "ACTUALQTY");
                    string rateRaw = TextOf(it, "RATE");
                    v.Items.Add(new SvStockLine
                    {
                        Item = item,
                        Description = TextOf(it, "BASICUSERDESCRIPTION.LIST/BASICUSERDESCRIPTION"),
                        Qty = NumPart(qtyRaw),
                        Unit = UnitPart(qtyRaw),
                        Rate = NumPart(rateRaw),
                        Amount = DecimalOf(TextOf(it, "AMOUNT")),
                        DiscountPct = DecimalOf(TextOf(it, "DISCOUNT")),
                        Godown = TextOf(it, "BATCHALLOCATIONS.LIST/GODOWNNAME"),
                        Batch = TextOf(it, "BATCHALLOCATIONS.LIST/BATCHNAME"),
                        SalesLedger = TextOf(it, "ACCOUNTINGALLOCATIONS.LIST/LEDGERNAME"),
                    });
                }

                // Raw UDF_ tags with plain text content.
                foreach (XmlNode c in n.ChildNodes)
                    if (c.NodeType == XmlNodeType.Element
                        && c.Name.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase)
                        && c.ChildNodes.Count == 1 && c.FirstChild.NodeType == XmlNodeType.Text)
                        v.Udf[c.Name] = c.InnerText.Trim();

                list.Add(v);
            }
            return list;
        }

        // ── tiny parse helpers ─────────────────────────────────────────────────
        private static string TextOf(XmlNode n, string path)
        {
            // Returns null for a missing node or whitespace-only text, which lets callers chain
            // fallbacks with ??.
            var x = n.SelectSingleNode(path);
            var s = x == null ? null : x.InnerText.Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }
        private static string Attr(XmlNode n, string a)
        {
            // Returns null when the node has no attribute collection or lacks the attribute; an
            // empty value comes back as "".
            var x = n.Attributes == null ? null : n.Attributes[a];
            return x == null ? null : x.Value;
        }
        private static bool Yes(string s)
        {
            // Case-insensitive, and null or any other text gives false.
            return string.Equals(s, "Yes", StringComparison.OrdinalIgnoreCase);
        }
        private static DateTime? DateOf(string s)
        {
            // Tally's DATE is yyyyMMdd.
            DateTime d;
            // The null format provider means the current culture; null or malformed input gives
            // null, not an exception.
            return DateTime.TryParseExact(s, "yyyyMMdd", null, DateTimeStyles.None, out d)
                ? (DateTime?)d : null;
        }
        private static decimal DecimalOf(string s)
        {
            decimal d;
            // NumberStyles.Any with the invariant culture accepts signs, thousands commas and
            // parentheses, so "-1,234.50" parses to -1234.50; any failure, including null, gives
            // 0.
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }
        // "84 Pcs" → 84 ; "0.00Pcs" → 0
        private static decimal NumPart(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            // Keeps the leading run of digits, dots, minus signs and commas: "1,200.5 Kg" gives
            // "1,200.5" and then 1200.5, while "0.00Pcs" gives 0.
            string head = new string(s.Trim().TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-' || c == ',').ToArray());
            return DecimalOf(head.Replace(",", ""));
        }
        private static string UnitPart(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Strips leading number characters and spaces, then a leading slash, so "84 Pcs" gives
            // "Pcs" and "120/Pcs" gives "Pcs"; nothing left gives null.
            string u = s.Trim().TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '.', '-', ',', ' ');
            u = u.TrimStart('/');
            return u.Length == 0 ? null : u;
        }
    }
}

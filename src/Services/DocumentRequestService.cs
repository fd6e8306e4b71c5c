/*
 * Builds ledger-statement PDFs and JSON ledger models for document requests from the web API,
 * using data read from Tally. LoadPendingDocumentRequest fetches the pending requests. For each
 * one, CreateLedgerPdf queries Tally for vouchers, balances and header details, writes a PDF under
 * the local TallyReports folder and uploads it to S3. The returned URL is then posted back to the
 * API. Every Tally query is an XML envelope with an inline TDL collection, sent through
 * PostToTallyAsync and sanitized before it is parsed. BuildLedgerViewModelAsync runs the same
 * voucher and balance queries but returns a JSON-ready model instead of a PDF.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Welnovel.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welnovel.Services
{
    public class DocumentRequestService
    {
        /// <summary>
        /// One static client is shared by every instance for the web API calls (the pending-request
        /// query and the URL updates).
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private static readonly string BaseUrl = DatabaseConnection.ApiBaseUrl;
        private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private static readonly string TallyUrl = DatabaseConnection.TallyUrl;

        /// <summary>
        /// Generated PDFs land here, named by request id, so a repeated request id overwrites its
        /// earlier file.
        /// </summary>
        private static readonly string TallyReportsFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Welnovel", "TallyReports");

        // ---------- MAIN ENTRY ----------
        // ---------- Load pending document requests ----------
        public async Task LoadPendingDocumentRequest(TallyRequestModel request)
        {
            // The outer catch logs and rethrows everything, so a per-request failure is logged
            // twice: once with its request id, then again here.
            try
            {
                // Get pending document requests from cloud
                string url = BaseUrl + "DocumentRequest/LoadPendingDocumentRequest/";
                var jsonContent = new StringContent(
                    JsonConvert.SerializeObject(request),
                    Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(url, jsonContent);
                var json = await response.Content.ReadAsStringAsync();
                // The body is logged before it is parsed, so a failed or malformed response still
                // leaves its text in the log.
                LogService.Log($"LoadPendingDocumentRequest response: {json}");

                var apiResult = JsonConvert.DeserializeObject<HttpResultViewModel>(json);
                // A false status throws with the API's own message; a body that deserializes to
                // null throws with the fixed "API error or null" text.
                if (apiResult == null || !apiResult.status)
                    throw new Exception(apiResult?.message ?? "API error or null");

                // If data is not a JSON object or has no "table" array, no request is processed
                // and the method returns normally.
                var dataObj = apiResult.data as JObject;
                if (dataObj != null && dataObj["table"] is JArray tableArray)
                {
                    // A null result from ToObject becomes an empty list, so the loop simply does
                    // nothing.
                    var tallyRequests = tableArray.ToObject<List<DocumentRequestModel>>() ??
                                        new List<DocumentRequestModel>();

                    // A request that fails is logged and the rest still run; the first failure
                    // is rethrown once all have been tried.
                    Exception failed = null;
                    foreach (var doc in tallyRequests)
                    {
                        try
                        {
                            // CreateLedgerPdf also sets doc.documentname, so the model posted
                            // below carries both the file name and the uploaded URL.
                            doc.documenturl =
                                await CreateLedgerPdf(request, doc);

                            // push updated model to the document-url API
                            if (!string.IsNullOrEmpty(doc.documenturl))
                            {
                                string updateUrl =
                                    BaseUrl +
                                    "DocumentRequest/UpdateDocumentUrlById";

                                var pdfUrlContent =
                                    new StringContent(
                                        JsonConvert.SerializeObject(doc),
                                        Encoding.UTF8,
                                        "application/json");

                                // A non-success status from the update call throws and is handled
                                // like a PDF failure: it is logged and recorded for the rethrow
                                // after the loop.
                                using (var urlResponse = await _httpClient.PostAsync(
                                    updateUrl,
                                    pdfUrlContent))
                                    urlResponse.EnsureSuccessStatusCode();
                            }
                        }
                        catch (Exception ex)
                        {
                            LogService.Log($"LoadPendingDocumentRequest error for request {doc.documentrequestid}: {ex.Message}");
                            // Only the first exception is kept; later ones are only logged.
                            failed = failed ?? ex;
                        }
                    }
                    // Rethrowing after the loop, not inside it, lets every request be attempted
                    // even when an earlier one failed.
                    if (failed != null) throw failed;
                }
            }
            catch (Exception ex)
            {
                LogService.Log($"LoadPendingDocumentRequest error: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Mutates doc by setting documentname to "&lt;documentrequestid&gt;.pdf". Order: vouchers,
        /// balances, opening-sign resolution, header, PDF, upload. Errors from the voucher or
        /// balance queries, PDF generation or upload propagate to the caller, but header lookups
        /// never fail the request. Returns whatever URL the uploader reports.
        /// </summary>
        public async Task<string> CreateLedgerPdf(TallyRequestModel request, DocumentRequestModel doc)
        {
            // file name
            doc.documentname = doc.documentrequestid + ".pdf";

            // ensure report folder exists
            System.IO.Directory.CreateDirectory(TallyReportsFolder);

            // CreateDirectory above does nothing if the folder already exists, so this path is
            // always in an existing folder.
            string reportFilePath = System.IO.Path.Combine(TallyReportsFolder, doc.documentname);

            // ----- fetch raw data from Tally -----
            var vouchersXml = await GetLedgerVouchersXmlAsync(request.companyname, doc.partyname,
                                                              doc.fromdate, doc.todate);
            // The party name is passed to the parser because the voucher query returns every
            // voucher of the company in the period, not just this party's.
            var vouchers = LedgerVoucherParser.ParseVouchers(vouchersXml, doc.partyname);

            var balances = await GetLedgerBalancesAsync(request.companyname, doc.partyname,doc.fromdate, doc.todate);
            decimal opening = balances.Opening;
            decimal closing = balances.Closing;

            // Tally's opening balance sign is chosen here by reconciling against the closing
            // balance, so the PDF's first row matches the printed Dr column.
            decimal openingDr = ResolveOpeningDr(doc.partyname, vouchers, opening, closing);

            // ----- header information (company + party) from Tally -----
            var header = await BuildHeaderInfoAsync(request.companyname, doc.partyname);

            // Generate PDF
            TallyLedgerReport.Generate(request.companyname, header, doc.partyname,
               doc.fromdate, doc.todate, openingDr, vouchers, reportFilePath);

            // upload to S3
            var uploader = new S3FileUploader();
            // The URL returned here becomes doc.documenturl in LoadPendingDocumentRequest; an
            // empty result means the update call is skipped.
            return await uploader.UploadFileToS3Async(reportFilePath,
                "document-store", "DocumentRequest",
                "YOUR_AWS_ACCESS_KEY",
                "YOUR_AWS_SECRET_KEY");
        }

        /// <summary>
        /// Gets company info and ledger mailing address from Tally.
        /// </summary>
        private static async Task<LedgerHeaderInfo> BuildHeaderInfoAsync(string companyName, string partyName)
        {
            // Fields not filled because a lookup failed keep their defaults, so the PDF is still
            // generated with a partial header.
            var info = new LedgerHeaderInfo();

            // Company details and party address are in separate try blocks, so a failed company
            // lookup still lets the address be fetched, and a failure in either is only logged.
            try
            {
                var cds = new CompanyDetailService();
                var company = await cds.GetInvoiceCompanyInfoAsync(companyName);
                // Each company address line goes through FixDash, the same as the party address
                // lines.
                info.CompanyAddress = company.Address.Select(FixDash).ToList();
                info.Cin = company.Cin;
                info.Pan = company.Pan;
                info.Email = company.Email;
            }
            catch (Exception ex)
            {
                LogService.Log($"[Ledger PDF] company header failed for '{companyName}': {ex.Message}");
            }

            try
            {
                info.LedgerAddress = await GetLedgerAddressAsync(companyName, partyName);
            }
            catch (Exception ex)
            {
                LogService.Log($"[Ledger PDF] party address failed for '{partyName}': {ex.Message}");
            }

            return info;
        }

        /// <summary>
        /// Mailing address of a ledger from Tally.
        /// </summary>
        public static async Task<List<string>> GetLedgerAddressAsync(string companyName, string ledgerName)
        {
            // The TDL filter compares $Name with the escaped ledger name for an exact match. The
            // name sits inside double quotes, and a quote in it is escaped to &quot;, which the
            // XML parser turns back into a quote.
            string xml = $@"
<ENVELOPE>
    <HEADER>
        <VERSION>1</VERSION>
        <TALLYREQUEST>Export</TALLYREQUEST>
        <TYPE>Collection</TYPE>
        <ID>LedgerAddressColl</ID>
    </HEADER>
    <BODY>
        <DESC>
            <STATICVARIABLES>
                <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
                <SVCURRENTCOMPANY>{EscapeXml(companyName)}</SVCURRENTCOMPANY>
            </STATICVARIABLES>
            <TDL>
                <TDLMESSAGE>
                    <COLLECTION NAME=""LedgerAddressColl"">
                        <TYPE>Ledger</TYPE>
                        <FILTER>LedgerAddrNameFilter</FILTER>
                        <NATIVEMETHOD>Name</NATIVEMETHOD>
                        <NATIVEMETHOD>Address</NATIVEMETHOD>
                        <NATIVEMETHOD>Address.List</NATIVEMETHOD>
                        <NATIVEMETHOD>Address.List.*</NATIVEMETHOD>
                    </COLLECTION>
                    <SYSTEM TYPE=""Formulae"" NAME=""LedgerAddrNameFilter"">
                        $Name = ""{EscapeXml(ledgerName)}""
                    </SYSTEM>
                </TDLMESSAGE>
            </TDL>
        </DESC>
    </BODY>
</ENVELOPE>";

            var lines = new List<string>();
            string raw = await PostToTallyAsync(xml);
            // A blank Tally response gives an empty address rather than an XML parse error.
            if (string.IsNullOrWhiteSpace(raw))
                return lines;

            var doc = new XmlDocument();
            doc.LoadXml(raw);

            // Only the first LEDGER node is read; with an exact-name filter at most one is
            // expected.
            var ledger = doc.SelectSingleNode("//COLLECTION/LEDGER");
            if (ledger == null)
                return lines;

            // Lines under ADDRESS.LIST are preferred; if there are none, any ADDRESS descendant of
            // the ledger is used instead.
            var addrNodes = ledger.SelectNodes(".//ADDRESS.LIST/ADDRESS");
            if (addrNodes == null || addrNodes.Count == 0)
                addrNodes = ledger.SelectNodes(".//ADDRESS");

            if (addrNodes != null)
            {
                foreach (XmlNode addr in addrNodes)
                {
                    // Blank address lines are skipped, and kept lines are trimmed and dash-fixed.
                    if (!string.IsNullOrWhiteSpace(addr.InnerText))
                        lines.Add(FixDash(addr.InnerText.Trim()));
                }
            }

            return lines;
        }

        /// <summary>
        /// Some Tally builds export a dash as '?'. A '?' with whitespace on both
        /// sides, or with digits on both sides, is replaced by an en dash.
        /// Applied to every line before PDF generation.
        /// </summary>
        private static string FixDash(string s)
        {
            // Examples: "12?14" becomes "12–14" and "Block A ? B" becomes "Block A – B", while
            // "Why? " is unchanged because no whitespace precedes the '?'.
            if (!string.IsNullOrEmpty(s))
                s = System.Text.RegularExpressions.Regex.Replace(
                    s, @"(?<=\s)\?(?=\s)|(?<=\d)\?(?=\d)", "–");
            return s;
        }

        /// <summary>
        /// Opening display (Dr negative) must match printed Dr column at first row.
        /// Tries the negated opening first, then the opening as-is; if neither
        /// reconciles with the closing balance, the negated opening is used.
        /// </summary>
        private static decimal ResolveOpeningDr(
            string partyName, List<LedgerVoucherBlock> vouchers,
            decimal opening, decimal closing)
        {
            // net is debits minus credits across all parsed vouchers, e.g. Dr 500 and Cr 200 give
            // net 300.
            decimal net = vouchers.Sum(v => v.IsDebit ? v.Amount : -v.Amount);

            var openingNegDr = -opening;
            // Example: opening -1000, net 300, closing -1300 gives 1000 + 300 - 1300 = 0, so 1000
            // is returned. Opening 1000 with closing 1300 fails this check but passes the next
            // one, so 1000 is returned as-is. The 0.01 tolerance absorbs rounding.
            if (Math.Abs(openingNegDr + net - -closing) <= 0.01m)
                return openingNegDr;

            if (Math.Abs(opening + net - closing) <= 0.01m)
                return opening;

            LogService.Log(
                $"[Ledger PDF] '{partyName}': opening {opening} + vouchers {net} does not reconcile " +
                $"with Tally closing {closing}. Using Tally's standard sign (Dr negative).");
            // When neither sign reconciles, the result matches the first candidate; the mismatch
            // is only logged.
            return -opening;
        }

        // ---------- TALLY ACCESS METHODS ----------

        public static async Task<string> GetLedgerVouchersXmlAsync(
            string companyName, string ledgerName,
            DateTime fromDate, DateTime toDate)
        {
            // The collection has no ledger filter, so it returns every voucher of the company
            // between the two dates, each formatted as compact year-month-day digits; callers
            // narrow the result to the party through the parser.
            string xml = $@"
<ENVELOPE>
    <HEADER>
        <VERSION>1</VERSION>
        <TALLYREQUEST>Export</TALLYREQUEST>
        <TYPE>Collection</TYPE>
        <ID>AllVouchers</ID>
    </HEADER>
    <BODY>
        <DESC>
            <STATICVARIABLES>
                <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
                <SVCURRENTCOMPANY>{EscapeXml(companyName)}</SVCURRENTCOMPANY>
                <SVFROMDATE TYPE=""Date"">{fromDate:yyyyMMdd}</SVFROMDATE>
                <SVTODATE TYPE=""Date"">{toDate:yyyyMMdd}</SVTODATE>
            </STATICVARIABLES>
            <TDL>
                <TDLMESSAGE>
                    <COLLECTION NAME=""AllVouchers"">
                        <TYPE>Voucher</TYPE>
                        <FETCH>DATE, VOUCHERNUMBER, VOUCHERTYPENAME, NARRATION, ALLLEDGERENTRIES.LIST</FETCH>
                    </COLLECTION>
                </TDLMESSAGE>
            </TDL>
        </DESC>
    </BODY>
</ENVELOPE>";

            return await PostToTallyAsync(xml);
        }

        /// <summary>
        /// Gets opening, closing balances and parent group for a ledger
        /// using the TallyFetcher pattern (OpeningBalance, ClosingBalance, Parent).
        /// </summary>
        public static async Task<(decimal Opening, decimal Closing, string ParentName)>
            GetLedgerBalancesAsync(string companyName, string ledgerName,
                                   DateTime fromDate, DateTime toDate)
        {
            // Same exact-name filter as the address query, but the date variables make Tally
            // compute the balances for this period.
            string xml = $@"
        <ENVELOPE>
            <HEADER>
                <VERSION>1</VERSION>
                <TALLYREQUEST>Export</TALLYREQUEST>
                <TYPE>Collection</TYPE>
                <ID>LedgerColl</ID>
            </HEADER>
            <BODY>
                <DESC>
                    <STATICVARIABLES>
                        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
                        <SVCURRENTCOMPANY>{EscapeXml(companyName)}</SVCURRENTCOMPANY>
                        <SVFROMDATE TYPE=""Date"">{fromDate:yyyyMMdd}</SVFROMDATE>
                        <SVTODATE TYPE=""Date"">{toDate:yyyyMMdd}</SVTODATE>
                    </STATICVARIABLES>
                    <TDL>
                        <TDLMESSAGE>
                            <COLLECTION NAME=""LedgerColl"">
                                <TYPE>Ledger</TYPE>
                                <FILTER>LedgerNameFilter</FILTER>
                                <NATIVEMETHOD>Name</NATIVEMETHOD>
                                <NATIVEMETHOD>Parent</NATIVEMETHOD>
                                <NATIVEMETHOD>ClosingBalance</NATIVEMETHOD>
                                <NATIVEMETHOD>OpeningBalance</NATIVEMETHOD>
                            </COLLECTION>
                            <SYSTEM TYPE=""Formulae"" NAME=""LedgerNameFilter"">
                                $Name = ""{EscapeXml(ledgerName)}""
                            </SYSTEM>
                        </TDLMESSAGE>
                    </TDL>
                </DESC>
            </BODY>
        </ENVELOPE>";

            var raw = await PostToTallyAsync(xml);

            var doc = new XmlDocument();
            doc.LoadXml(raw);
            // If no ledger matches, every lookup below yields null, so opening and closing become
            // 0 and parent becomes "".
            var ledger = doc.SelectSingleNode("//COLLECTION/LEDGER");

            // Balances come back as text and go through ParseDec, which turns missing or
            // unparseable values into 0.
            var opening = ParseDec(ledger?.SelectSingleNode("OPENINGBALANCE")?.InnerText);
            var closing = ParseDec(ledger?.SelectSingleNode("CLOSINGBALANCE")?.InnerText);
            var parent = ledger?.SelectSingleNode("PARENT")?.InnerText ?? "";

            return (opening, closing, parent);
        }

        /// <summary>
        /// Builds the LedgerViewModel that contains all the data in jsondocument.
        /// </summary>
        public async Task<LedgerViewModel> BuildLedgerViewModelAsync(
    TallyRequestModel request, DocumentRequestModel doc,
    long ledgerMasterId, long clientMasterId, long financialYearId)
        {
            // Same queries as CreateLedgerPdf, but the result is a data model with Tally's raw
            // balances; ResolveOpeningDr is not applied here.
            var vouchersXml = await GetLedgerVouchersXmlAsync(
                request.companyname, doc.partyname, doc.fromdate, doc.todate);
            var balances = await GetLedgerBalancesAsync(
                request.companyname, doc.partyname, doc.fromdate, doc.todate);

            // use the shared parser
            var lines = LedgerVoucherParser.Parse(vouchersXml, doc.partyname) ?? new List<LedgerLine>();
            
            // Remove opening balance line if present
            if (lines.Count > 0 && lines[0].Particulars.IndexOf("Opening Balance", StringComparison.OrdinalIgnoreCase) >= 0)
                lines.RemoveAt(0);

            // Parser lines are grouped into vouchers: a dated line starts a new voucher, and the
            // undated lines that follow become more entries of that same voucher.
            var vouchers = new List<LedgerVoucherDto>();
            LedgerVoucherDto currentVoucher = null;

            foreach (var line in lines)
            {
                // The dated line itself is also added as the voucher's first entry by the block
                // below.
                if (line.Date != null)
                {
                    currentVoucher = new LedgerVoucherDto
                    {
                        date = line.Date.Value.ToString("yyyy-MM-dd"),
                        vouchertype = line.VchType,
                        vouchernumber = line.VoucherNumber,
                        narration = null,
                        entries = new List<LedgerVoucherEntryDto>()
                    };
                    vouchers.Add(currentVoucher);
                }
                // Lines before the first dated line have no voucher to join and are dropped.
                if (currentVoucher != null)
                {
                    // Example: Debit 0 and Credit 500 give -500; Debit 250 gives 250. A line with
                    // neither amount gives 0.
                    currentVoucher.entries.Add(new LedgerVoucherEntryDto
                    {
                        ledger = line.Particulars,
                        // Positive = debit into party (Dr); negative = credit (Cr)
                        amount = line.Debit > 0 ? line.Debit : -line.Credit
                    });
                }
            }

            decimal openingExp = balances.Opening;
            decimal closingExp = balances.Closing;

            // A party with zero balances and no vouchers in the period yields null rather than an
            // empty model.
            if (openingExp == 0 && closingExp == 0 && vouchers.Count == 0)
                return null;

            // Dates are written as yyyy-MM-dd, and the balances are Tally's values with their
            // original signs.
            var jsonDoc = new LedgerJsonDoc
            {
                partyName = doc.partyname,
                fromDate = doc.fromdate.ToString("yyyy-MM-dd"),
                toDate = doc.todate.ToString("yyyy-MM-dd"),
                balances = new LedgerBalanceDto { opening = openingExp, closing = closingExp },
                vouchers = vouchers
            };

            // tmonth is always 0 here; the three ids are copied from the arguments unchanged.
            return new LedgerViewModel
            {
                ledgermasterid = ledgerMasterId,
                ledgername = doc.partyname,
                clientmasterid = clientMasterId,
                financialyearid = financialYearId,
                jsondocument = jsonDoc,
                tmonth = 0
            };
        }

        // ---------- HELPERS ----------
        private static async Task<string> PostToTallyAsync(string xml)
        {
            // All Tally traffic in this class goes through QueueTallyGateway. Failures are logged
            // with a Tally tag and rethrown, so callers still see them.
            try
            {
                // The response is sanitized before any caller passes it to XmlDocument.LoadXml.
                return CleanTallyXml(await QueueTallyGateway.PostAsync(xml));
            }
            catch (Exception ex)
            {
                LogService.Log($"[Tally HTTP Error] {ex.Message}");
                throw;
            }
        }

        // Shared HttpClient with longer timeout for Tally (some reports can be huge)
        private static readonly HttpClient _tallyClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        private static string EscapeXml(string value)
        {
            // Replaces <, >, &, " and ' with XML entities, e.g. "A & B" becomes "A &amp; B", so
            // names cannot break the envelope.
            return SecurityElement.Escape(value);
        }

        private static string CleanTallyXml(string raw)
        {
            return TallyXml.Sanitize(raw);
        }


        private static decimal ParseDec(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // NumberStyles.Any with the invariant culture accepts signs, thousands separators and
            // '.' decimals, e.g. "-1,250.50" gives -1250.50; anything else gives 0.
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }

}

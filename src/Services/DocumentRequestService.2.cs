/*
 * Produces ledger statements from a local Tally instance for document requests fetched from the
 * web API. LoadPendingDocumentRequest pulls the pending requests, and for each one CreateLedgerPdf
 * queries Tally for vouchers and balances, renders a PDF into a local folder, uploads it to S3 and
 * returns its URL, which is then posted back to the API. BuildLedgerViewModelAsync runs the same
 * two Tally queries but groups the parsed lines into voucher objects for a grid instead of a PDF.
 * Every Tally request goes through PostToTallyAsync, which routes it via QueueTallyGateway and
 * sanitizes the reply before any XML parsing.
 */
using Welnovel.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace Welnovel.Services
{
    public class DocumentRequestService
    {
        /// <summary>
        /// Shared static client for the web API calls; no timeout is set, so the HttpClient default
        /// applies.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private static readonly HttpClient _tallyClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        private const string BaseUrl = "https://webapi.sydetia.example/api/";
        private const string RunKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string TallyUrl = "http://localhost:9000";

        /// <summary>
        /// Per-user folder under local application data, in Welnovel\TallyReports, where generated
        /// PDFs are written; CreateLedgerPdf creates it on demand.
        /// </summary>
        private static readonly string TallyReportsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Welnovel",
            "TallyReports");

        public async Task LoadPendingDocumentRequest(TallyRequestModel _request)
        {
            try
            {
                var apiUrl = "https://webapi.sydetia.example/api/DocumentRequest/LoadPendingDocumentRequest/";
                // The whole request model is the body; its companyname is also what the later
                // Tally queries use as the current company.
                var json = JsonConvert.SerializeObject(_request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(apiUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                LogService.Log("LoadPendingDocumentRequest response: " + responseString);

                var jsonResponse = JsonConvert.DeserializeObject<HttpResultViewModel>(responseString);

                // A failed or null reply aborts the run before any document is processed.
                if (jsonResponse == null || !jsonResponse.status)
                    throw new Exception(jsonResponse?.message ?? "API error or null");

                // If data is not an object holding a table array, the method returns without
                // processing anything and without an error.
                var dataObj = jsonResponse.data as JObject;
                if (dataObj != null)
                {
                    var tableToken = dataObj["table"] as JArray;
                    if (tableToken != null)
                    {
                        var dbList = tableToken.ToObject<List<DocumentRequestModel>>() ?? new List<DocumentRequestModel>();

                        // Documents are handled one after another; an exception for any document
                        // leaves the loop and is logged and rethrown, so the documents after it
                        // are not processed in this call.
                        foreach (var doc in dbList)
                        {
                            var _doc = doc;
                            // Writes PDF + uploads to S3 and keeps the returned URL.
                            _doc.documenturl = await CreateLedgerPdf(_request, doc);

                            // Only a document that received a non-empty URL is sent back; the
                            // whole model, now carrying documenturl, is posted as the body.
                            if (!string.IsNullOrEmpty(doc.documenturl))
                            {
                                var updateUrl = "https://webapi.sydetia.example/api/DocumentRequest/UpdateDocumentUrlById";
                                var updateContent = new StringContent(JsonConvert.SerializeObject(doc), Encoding.UTF8, "application/json");
                                await _httpClient.PostAsync(updateUrl, updateContent);
                            }
                        }

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Log("LoadPendingDocumentRequest error: " + ex.Message);
                // throw; keeps the original stack trace, while the log records only the message.
                throw;
            }
        }

        public async Task<string> CreateLedgerPdf(TallyRequestModel _request, DocumentRequestModel _doc)
        {
            // The request id names the file, so id 42 gives 42.pdf; the uploader reuses this file
            // name, giving the S3 key DocumentRequest/42.pdf.
            _doc.documentname = _doc.documentrequestid.ToString() + ".pdf";

            // Write PDF to local folder for UploadFileToS3Async to pick up
            Directory.CreateDirectory(TallyReportsFolder);
            // The folder is created first so the path handed to LedgerReport.Generate has an
            // existing parent; CreateDirectory does nothing when the folder already exists.
            string reportFilePath = Path.Combine(TallyReportsFolder, _doc.documentname);

            // 1) Get vouchers
            string vouchersXml = await GetLedgerVouchersXmlAsync(
                _request.companyname, _doc.partyname, _doc.fromdate, _doc.todate);
            var lines = LedgerVoucherParser.Parse(vouchersXml, _doc.partyname);

            // If first row is "Opening Balance", skip it
            if (lines.Count > 0 &&
                lines[0].Particulars.IndexOf("Opening Balance", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Only the first parsed row is tested; a row whose Particulars contains Opening
                // Balance in any letter case is dropped, because the opening figure comes
                // separately from GetLedgerBalancesAsync.
                lines.RemoveAt(0);
            }

            // 2) Opening + closing balances
            var balances = await GetLedgerBalancesAsync(
                _request.companyname, _doc.partyname, _doc.fromdate, _doc.todate);
            // Only opening and closing are used here; the parent group returned with them is
            // ignored.
            decimal opening = balances.opening;
            decimal closing = balances.closing;

            // 3) Generate PDF
            LedgerReport.Generate(
                company: _request.companyname,
                cmpaddr: "",
                pono: "",
                partyName: _doc.partyname,
                fromDate: _doc.fromdate,
                toDate: _doc.todate,
                opening: opening,
                lines: lines,
                closing: closing,
                outputPdf: reportFilePath
            );

            // 4) Upload to S3.
            //    "DocumentRequest" is the S3 folder within that bucket.
            var uploader = new S3FileUploader();
            // The upload reads the file just written; if it is missing the uploader throws
            // FileNotFoundException, which propagates to LoadPendingDocumentRequest and ends its
            // loop.
            string fileurl = await uploader.UploadFileToS3Async(
                filePath: reportFilePath,
                bucketName: "ledger-documents-bucket",
                s3Folder: "DocumentRequest", // S3 folder name (NOT a full path)
                accessKey: "YOUR_AWS_ACCESS_KEY",
                secretKey: "YOUR_AWS_SECRET_KEY"
            );

            // The URL is the uploader's fixed base address followed by the folder, a slash and the
            // file name.
            return fileurl;
        }

        // Build Ledger vouchers as JSON for the grid (no PDF)
        public async Task<LedgerViewModel> BuildLedgerViewModelAsync(
    TallyRequestModel request,
    DocumentRequestModel doc,
    long ledgerMasterId,
    long clientMasterId,
    long financialYearId)
        {
            // 1) Get XML from Tally
            string vouchersXml = await GetLedgerVouchersXmlAsync(
                request.companyname, doc.partyname, doc.fromdate, doc.todate);

            // 2) Opening + closing balances
            var balances = await GetLedgerBalancesAsync(
                request.companyname, doc.partyname, doc.fromdate, doc.todate);

            // Both Tally calls finish before any parsing or mapping; here the parse result is
            // replaced by an empty list when null.
            decimal opening = balances.opening;
            decimal closing = balances.closing;

            // 3) Parse XML to lines
            var lines = LedgerVoucherParser.Parse(vouchersXml, doc.partyname) ?? new List<LedgerLine>();

            // If first row is "Opening Balance", skip it
            if (lines.Count > 0 &&
                lines[0].Particulars.IndexOf("Opening Balance", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Same Opening Balance rule as CreateLedgerPdf; the empty-list substitution above
                // means the count check always has a list to test.
                lines.RemoveAt(0);
            }

            // 4) Map into vouchers for grid
            var voucherList = new List<LedgerVoucherDto>();
            // current holds the voucher being filled; rows before the first dated row have no
            // voucher to join and are dropped.
            LedgerVoucherDto current = null;

            foreach (var row in lines)
            {
                // A dated row starts a new voucher and undated rows that follow become further
                // entries of it; rows (dated, Sales), (undated, Cash), (dated, Receipt) give two
                // vouchers with two and one entries.
                if (row.Date != null)
                {
                    // The date is written as yyyy-MM-dd and narration is always left null; the
                    // dated row itself also becomes the voucher's first entry below.
                    current = new LedgerVoucherDto
                    {
                        date = row.Date.Value.ToString("yyyy-MM-dd"),
                        vouchertype = row.VchType,
                        vouchernumber = row.VoucherNumber,
                        narration = null,
                        entries = new List<LedgerVoucherEntryDto>()
                    };
                    voucherList.Add(current);
                }

                if (current != null)
                {
                    // Debits become positive and credits negative: Debit 200 gives 200, Debit 0
                    // with Credit 500 gives -500, and a row with both above zero keeps only the
                    // debit.
                    current.entries.Add(new LedgerVoucherEntryDto
                    {
                        ledger = row.Particulars,
                        amount = (row.Debit > 0 ? row.Debit : -row.Credit)
                    });
                }
            }

            // A ledger with zero opening, zero closing and no vouchers yields null, so callers
            // must check for null before using the result.
            if (opening == 0 && closing == 0 && voucherList.Count == 0)
            {
                return null; // nothing to record / no balances
            }


            // 5) Top-level jsondocument object

            var jsonDoc = new LedgerJsonDoc
            {
                partyName = doc.partyname,
                fromDate = doc.fromdate.ToString("yyyy-MM-dd"),
                toDate = doc.todate.ToString("yyyy-MM-dd"),
                balances = new LedgerBalanceDto
                {
                    opening = opening,
                    closing = closing
                },
                vouchers = voucherList
            };

            // 6) Wrap in LedgerViewModel and return
            var vm = new LedgerViewModel
            {
                ledgermasterid = ledgerMasterId,
                ledgername = doc.partyname,
                clientmasterid = clientMasterId,
                financialyearid = financialYearId,
                jsondocument = jsonDoc,
                tmonth = 0
            };

            // The ids are passed through unchanged and tmonth is always 0; the JSON document nests
            // balances and vouchers under the party name and date range.
            return vm;
        }



        /// <summary>
        /// Builds a Tally export request for a Voucher collection scoped by company and date range,
        /// fetching date, number, type and all ledger entries of each voucher, and returns the
        /// sanitized XML reply. Dates are rendered as eight digits in yyyyMMdd order; the company
        /// name is XML-escaped so characters such as &amp; or &lt; do not break the envelope.
        /// </summary>
        public static async Task<string> GetLedgerVouchersXmlAsync(
    string companyName,
    string ledgerName,
    DateTime fromDate,
    DateTime toDate)
        {
            // TDL should be a **Collection** that fetches Vouchers.
            string tdl = $@"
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
                <SVCURRENTCOMPANY>{SecurityElement.Escape(companyName)}</SVCURRENTCOMPANY>
                <SVFROMDATE TYPE=""Date"">{fromDate:yyyyMMdd}</SVFROMDATE>
                <SVTODATE TYPE=""Date"">{toDate:yyyyMMdd}</SVTODATE>
            </STATICVARIABLES>
            <TDL>
                <TDLMESSAGE>
                    <COLLECTION NAME=""AllVouchers"">
                        <TYPE>Voucher</TYPE>
                        <FETCH>DATE, VOUCHERNUMBER, VOUCHERTYPENAME, ALLLEDGERENTRIES.LIST</FETCH>
                    </COLLECTION>
                </TDLMESSAGE>
            </TDL>
        </DESC>
    </BODY>
</ENVELOPE>";

            return await PostToTallyAsync(tdl);
        }

        /// <summary>
        /// Asks Tally for Ledger objects filtered by a formula matching the exact ledger name,
        /// reading name, parent group, opening and closing balance, and returns the last three as a
        /// tuple.
        /// </summary>
        public static async Task<(decimal opening, decimal closing, string parent)>
    GetLedgerBalancesAsync(
        string companyName,
        string ledgerName,
        DateTime fromDate,
        DateTime toDate)
        {
            // Both names go through EscapeXml; the ledger name sits inside a quoted string of the
            // LedgerNameFilter formula.
            string tdl = $@"
        <ENVELOPE>
            <HEADER>
                <VERSION>1</VERSION>
                <TALLYREQUEST>Export</TALLYREQUEST>
                <TYPE>Collection</TYPE>
                <ID>Ledgers</ID>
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
                            <COLLECTION NAME=""Ledgers"">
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

            string xml = await PostToTallyAsync(tdl);

            var doc = new XmlDocument();
            // LoadXml throws XmlException on malformed text; the reply was already passed through
            // TallyXml.Sanitize by PostToTallyAsync, and any exception here propagates to the
            // caller.
            doc.LoadXml(xml);

            // Only the first LEDGER under COLLECTION is read; if none matched, node is null and
            // the null-conditional reads give 0, 0 and an empty parent.
            var node = doc.SelectSingleNode("//COLLECTION/LEDGER");
            decimal opening = ParseDec(node?.SelectSingleNode("OPENINGBALANCE")?.InnerText);
            decimal closing = ParseDec(node?.SelectSingleNode("CLOSINGBALANCE")?.InnerText);
            string parent = node?.SelectSingleNode("PARENT")?.InnerText ?? "";

            return (opening, closing, parent);
        }

        /// <summary>
        /// Single path for all Tally traffic: requests go to QueueTallyGateway rather than being
        /// posted directly, and the raw reply is sanitized before it is returned. Failures are
        /// logged with a fixed prefix and rethrown unchanged.
        /// </summary>
        private static async Task<string> PostToTallyAsync(string xml)
        {
            try
            {
                // Routed through the shared queue.
                string raw = await QueueTallyGateway.PostAsync(xml);

                return CleanTallyXml(raw);
            }
            catch (Exception ex)
            {
                LogService.Log("[Tally HTTP Error] " + ex.Message);
                throw;
            }
        }

        private static string EscapeXml(string value)
        {
            // SecurityElement.Escape replaces &, <, >, " and ' with XML entities and returns null
            // for a null value.
            return SecurityElement.Escape(value);
        }

        private static string CleanTallyXml(string raw)
        {
            return TallyXml.Sanitize(raw);
        }

        /// <summary>
        /// Parses with NumberStyles.Any and the invariant culture, so "1,234.50" gives 1234.50 and
        /// "(100)" gives -100; null, blank or unparseable text gives 0, so a missing balance reads
        /// the same as a zero one.
        /// </summary>
        private static decimal ParseDec(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            decimal val;
            return decimal.TryParse(
                s,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out val) ? val : 0;
        }
    }
}

/*
 * Exercises the document jobs from start to finish. Tax invoices are read from Tally and posted as
 * invoice JSON. Pending document requests become PDFs uploaded to S3, with their URLs posted back.
 * The ledger PDF and the ledger view are built from Tally's vouchers and balances. NewClientAsync
 * gives a test a client id no other test has used, and BackendJobsTests and Form1Tests rely on the
 * same registration. The period bounds come from TallyJobsTests, so all suites read the same Tally
 * year.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Welnovel.Models;
using Welnovel.Services;
using Xunit;

namespace Welnovel.Tests
{
    // Runs against the Tally, back-end and S3 stand-ins that tests/run.sh starts.
    public class DocumentJobsTests
    {
        private static readonly DateTime From = TallyJobsTests.YearStart, To = TallyJobsTests.YearEnd;

        /// <summary>
        /// Each call registers another client under master id 7 and returns the new clientmasterid
        /// from the reply data.
        /// </summary>
        public static async Task<int> NewClientAsync()
        {
            using (var auth = new AuthService(DatabaseConnection.ApiBaseUrl))
                return (int)((JObject)(await auth.CreateCompanyAndUserAsync("asha@sunrisetraders.in", "Sunrise@2026", TallyJobsTests.Company, 7)).data)["clientmasterid"];
        }

        [Fact]
        public async Task Tax_invoices_are_posted_in_the_invoice_json_shape_with_words()
        {
            var invoices = await TaxInvoiceService.GetAllTaxInvoicesAsync(TallyJobsTests.Company, From, To);
            // The two vouchers come back in this order.
            Assert.Equal(new[] { "S/001", "S/002" }, invoices.Select(i => i.VoucherNumber));
            // Client id 9002 marks this test's invoices among all recorded bodies.
            invoices.ForEach(i => { i.ClientMasterId = 9002; i.FinancialYearId = 4; });

            Assert.True(await new TaxInvoiceService().CreateNewTallyInvoicesAsync(invoices));

            // Flattens the details of every recorded post and picks this client's first invoice.
            var posted = (await BackendJobsTests.Posted("Job/CreateNewTallyInvoice"))
                .SelectMany(b => b["tallyinvoicedetails"]).First(d => (int?)d["clientmasterid"] == 9002 && (string)d["invoiceno"] == "S/001");
            Assert.Equal(4, (int)posted["financialyearid"]);
            // jsondocument is a JSON string inside the body, so it is parsed a second time.
            JObject json = JObject.Parse((string)posted["jsondocument"]);
            Assert.Equal(JTokenType.String, json["PartyAddress"].Type);
            Assert.Equal("Description of Goods", (string)json["DescriptionHeader"]);
            Assert.False((bool)json["IsService"]);
            Assert.Contains("Eleven Thousand Eight Hundred", (string)json["AmountInWords"]);
            Assert.Equal("27AABCS1234F1Z5", (string)json["Company"]["Gstin"]);
            // An empty list posts nothing and returns false.
            Assert.False(await new TaxInvoiceService().CreateNewTallyInvoicesAsync(new List<TaxInvoiceResponse>()));

            // A union-territory invoice: its UTGST is tax, and its total keeps the round-off.
            var ut = (await TaxInvoiceService.GetAllTaxInvoicesAsync(TallyJobsTests.Company, new DateTime(2026, 3, 21), new DateTime(2026, 3, 31))).Single();
            Assert.Equal(new[] { "CGST", "UTGST" }, ut.Taxes.Select(t => t.TaxType));
            // The tax keeps paise while the total is the whole 1180, so the total is not taxable
            // value plus tax alone.
            Assert.Equal(179.92m, ut.TotalTax);
            Assert.Equal(1180m, ut.TotalAmount);
            // The decimal part is spelled digit by digit: .05 gives "Zero Five".
            Assert.Equal("Three Point Zero Five", NumberToWordsConverter.ToWords(3.05m));
        }

        [Fact]
        public async Task A_pending_request_ends_with_its_pdf_in_s3_and_the_url_posted_back()
        {
            int clientId = await NewClientAsync();
            // Only company, client and year are given; the dates come from each pending request.
            await new DocumentRequestService().LoadPendingDocumentRequest(new TallyRequestModel
            {
                companyname = TallyJobsTests.Company, clientmasterid = clientId, financialyearid = 4,
            });

            // Single shows that exactly one URL update was posted for this fresh client.
            var update = (await BackendJobsTests.Posted("DocumentRequest/UpdateDocumentUrlById")).Single(b => (int)b["clientmasterid"] == clientId);
            Assert.Equal(501, (int)update["documentrequestid"]);
            // The URL is built from the request id under the DocumentRequest path.
            Assert.Equal("https://document-store.example/DocumentRequest/501.pdf", (string)update["documenturl"]);
            // Reads the object straight from the S3 endpoint named in AWS_ENDPOINT_URL_S3; "%PDF"
            // is the PDF file signature.
            byte[] pdf = await new HttpClient().GetByteArrayAsync(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3") + "/document-store/DocumentRequest/501.pdf");
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));

            // Request 502 has no party and fails; 503 after it is still done, then the failure is raised.
            var oldMill = new TallyRequestModel { companyname = "Old Mill Traders", clientmasterid = 1, financialyearid = 4 };
            // The exact type is required: the missing party surfaces as ArgumentNullException.
            await Assert.ThrowsAsync<ArgumentNullException>(() => new DocumentRequestService().LoadPendingDocumentRequest(oldMill));
            // Request 503 was updated even though 502 before it failed.
            Assert.Contains(await BackendJobsTests.Posted("DocumentRequest/UpdateDocumentUrlById"), b => (int)b["documentrequestid"] == 503);
        }

        [Fact]
        public async Task The_simple_ledger_pdf_and_the_ledger_view_are_built_from_tally()
        {
            string xml = await DocumentRequestService.GetLedgerVouchersXmlAsync(TallyJobsTests.Company, "Kiran Stores", From, To);
            // Lines are built from the named ledger's point of view.
            List<LedgerLine> lines = LedgerVoucherParser.Parse(xml, "Kiran Stores");
            // Dated lines head a voucher, and undated ones are that voucher's further legs.
            var rows = lines.Where(l => l.Date != null).ToList();
            Assert.Equal(new[] { "S/001", "R/001" }, rows.Select(l => l.VoucherNumber));
            // Seen from Kiran Stores: the sale's other ledger legs stand as debits, the receipt's bank leg as a credit;
            // the proforma invoice is left out.
            Assert.Equal(new[] { ("CGST Output", 900m), ("SGST Output", 900m) },
                lines.TakeWhile(l => l.VoucherNumber != "R/001").Select(l => (l.Particulars, l.Debit)));
            Assert.Equal(("HDFC Bank", 10000m), (rows[1].Particulars, rows[1].Credit));
            var balances = await DocumentRequestService.GetLedgerBalancesAsync(TallyJobsTests.Company, "Kiran Stores", From, To);

            // One fixed temp file is reused, which is one reason parallel runs are off.
            string path = Path.Combine(Path.GetTempPath(), "welnovel-ledger-test.pdf");
            // Writes the PDF, extracts its text with pdftotext in layout mode, and returns the two
            // figures after "Grand Total" as "debit credit".
            string GrandTotal(decimal opening, List<LedgerLine> voucherLines, decimal closing)
            {
                LedgerReport.Generate(TallyJobsTests.Company, "12 Market Road", "Mumbai", "Kiran Stores", From, To, opening, voucherLines, closing, path);
                var pdftotext = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", $"-layout {path} -")
                    { RedirectStandardOutput = true, UseShellExecute = false });
                var total = System.Text.RegularExpressions.Regex.Match(pdftotext.StandardOutput.ReadToEnd(), @"Grand Total\s+(\S+)\s+(\S+)");
                return total.Groups[1].Value + " " + total.Groups[2].Value;
            }
            // Each column adds the balance printed in it: opening 7,360 and the sale's tax legs 1,800 (its sales ledger
            // sits in the inventory entries) under Debit, the receipt 10,000 and the closing 9,160 under Credit, where a
            // credit closing prints too.
            Assert.Equal("9,160.00 19,160.00", GrandTotal(-balances.Opening, lines, -balances.Closing));
            // With no vouchers and no opening, a closing of -500 prints as 500.00 under Credit and
            // the Debit total stays 0.00.
            Assert.Equal("0.00 500.00", GrandTotal(0, new List<LedgerLine>(), -500));

            var view = await new DocumentRequestService().BuildLedgerViewModelAsync(new TallyRequestModel { companyname = TallyJobsTests.Company },
                new DocumentRequestModel { partyname = "Kiran Stores", fromdate = From, todate = To }, 0, 9003, 4);
            var doc = (LedgerJsonDoc)view.jsondocument;
            // The view keeps both balances negative, at the same 7,360 and 9,160 the PDF printed,
            // and lists the same two vouchers.
            Assert.Equal(-7360m, doc.balances.opening);
            Assert.Equal(-9160m, doc.balances.closing);
            Assert.Equal(new[] { "S/001", "R/001" }, doc.vouchers.Select(v => v.vouchernumber));
        }
    }
}

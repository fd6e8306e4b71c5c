/*
 * Checks the Tally-facing services end to end against the server named in the class comment:
 * company details, the HSN master, the bulk sales-voucher pull and TallyService's converters. Each
 * test sends real requests and asserts values from the served data, so the expected strings and
 * amounts must change together with that data. Several requests are built by editing the text of
 * SalesVoucherBulkPull.BuildRequest, which ties these tests to its exact output.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Welnovel.Models;
using Welnovel.Services;
using Xunit;

namespace Welnovel.Tests
{
    // Runs against stubs/tally.py on the TallyUrl of the tests' App.config, serving stubs/tally_data.json.
    public class TallyJobsTests
    {
        /// <summary>
        /// Every test passes this name to the services, and the expected values below are this
        /// company's records in the served data.
        /// </summary>
        public const string Company = "Sunrise Traders Pvt Ltd";
        /// <summary>
        /// April 1 to March 31 is the financial year range given to the voucher pulls and request
        /// builders.
        /// </summary>
        public static readonly DateTime YearStart = new DateTime(2026, 4, 1), YearEnd = new DateTime(2027, 3, 31);

        [Fact]
        public async Task Company_details_are_gathered_from_tally()
        {
            var service = new CompanyDetailService();
            TallyCompanyInfo info = await service.GetCompanyDetails(Company);
            Assert.Equal("12 Market Road, Andheri East, Mumbai", info.Address);
            Assert.Equal("9820012345", info.Mobile);
            Assert.Equal("AABCS1234F", info.Pan);
            Assert.Equal("27AABCS1234F1Z5", info.Gstin);
            Assert.Equal("U51909MH2015PTC123456", info.Cin);
            // The expected lines are the Address above cut at each comma with the surrounding
            // spaces trimmed.
            Assert.Equal(new[] { "12 Market Road", "Andheri East", "Mumbai" }, await service.GetAddressLinesAsync(Company));
            var invoiceInfo = await service.GetInvoiceCompanyInfoAsync(Company);
            Assert.Equal("27AABCS1234F1Z5", invoiceInfo.Gstin);
            Assert.Equal(3, invoiceInfo.Address.Count);
        }

        [Fact]
        public async Task Hsn_master_reads_codes_and_falls_back_to_the_group_name()
        {
            var master = await HsnService.GetHsnMasterAsync(Company);
            Assert.Equal("73181500", master["Steel Bolt M8"].HsnCode);
            Assert.Equal("73181600", master["Hex Nut M8"].HsnCode);
            Assert.Equal(18m, master["Hex Nut M8"].GstRate);
        }

        [Fact]
        public async Task Sales_voucher_pull_returns_the_period_sales_with_lines()
        {
            // The pull takes the posting function as a delegate, so this test sends its requests
            // through the gateway's PostAsync.
            var vouchers = await SalesVoucherBulkPull.PullAllAsync(QueueTallyGateway.PostAsync, Company, YearStart, YearEnd);
            Assert.Equal(new[] { "S/001", "S/002" }, vouchers.Select(v => v.VoucherNumber));
            var first = vouchers[0];
            Assert.Equal("sv-0101", first.MasterId);
            // 11800 is the voucher total including tax: with the 1800 tax asserted later, the
            // taxable value is 10000, and 18% of 10000 is 1800.
            Assert.Equal(11800m, first.Amount);
            Assert.Equal(new[] { "Steel Bolt M8", "Hex Nut M8" }, first.Items.Select(i => i.Item));
            Assert.Equal(120m, first.Items[0].Qty);
            Assert.Equal("Main Location", first.Items[0].Godown);
            Assert.Equal("Road", first.Udf["UDF_DESPATCHMODE"]);
        }

        [Fact]
        public async Task TallyService_converts_the_stand_in_replies()
        {
            var tally = new TallyService();
            string salesXml = await QueueTallyGateway.PostAsync(SalesVoucherBulkPull.BuildRequest(Company, YearStart, YearEnd));
            var sales = JArray.Parse(tally.ParseSalesVouchers(salesXml));
            Assert.Equal(11800m, (decimal)sales[0]["totalamount"]);
            Assert.Equal(1800m, (decimal)sales[0]["taxamount"]);

            // Swapping the CHILDOF filter reuses the sales request for purchases; if BuildRequest
            // stops emitting this exact text, Replace changes nothing, the reply holds both sales
            // vouchers and Single throws.
            string purchaseXml = await QueueTallyGateway.PostAsync(SalesVoucherBulkPull.BuildRequest(Company, YearStart, YearEnd)
                .Replace("<CHILDOF>Sales</CHILDOF>", "<CHILDOF>Purchase</CHILDOF>"));
            var purchase = JArray.Parse(tally.ParsePurchaseVouchers(purchaseXml)).Single();
            Assert.Equal("Bharat Steel", (string)purchase["partyledgername"]);
            Assert.Equal(720m, (decimal)purchase["taxamount"]);

            // This replaces the whole voucher filter with a Ledger type so the reply lists
            // ledgers; the search text must match BuildRequest's output character for character.
            string ledgersXml = await QueueTallyGateway.PostAsync(SalesVoucherBulkPull.BuildRequest(Company, YearStart, YearEnd)
                .Replace("<TYPE>Voucher</TYPE><CHILDOF>Sales</CHILDOF><BELONGSTO>Yes</BELONGSTO>", "<TYPE>Ledger</TYPE>"));
            var kiran = JArray.Parse(tally.ParsePartyContacts(ledgersXml)).First(c => (string)c["name"] == "Kiran Stores");
            Assert.Equal("9833311122", (string)kiran["mobile"]);
            Assert.Equal("Kiran Shah", (string)kiran["contactname"]);

            // The second DSPPERIOD has no DSPACCINFO after it, so the converter returns one row:
            // inflow 150.50 is the debit -150.50 without its sign, and the credit 20 is not added.
            string flow = "<ENVELOPE><DSPPERIOD>202604</DSPPERIOD><DSPACCINFO><DSPDRAMT><DSPDRAMTA>-150.50</DSPDRAMTA></DSPDRAMT>"
                        + "<DSPCRAMT><DSPCRAMTA>20</DSPCRAMTA></DSPCRAMT></DSPACCINFO><DSPPERIOD>202605</DSPPERIOD></ENVELOPE>";
            var periods = (JArray)JObject.Parse(tally.ConvertXmlToJson(flow))["data"];
            Assert.Equal(150.50m, (decimal)periods.Single()["inflow"]);

            var months = tally.GetCurrentFinancialYearMonths(new FinancialYearModel { startdate = new DateTime(2026, 4, 1), enddate = YearEnd });
            Assert.Equal(4, months[0].MonthNumber);
            // The last month is taken from the clock, so this expected value changes from month to
            // month.
            Assert.Equal(DateTime.Today.Month, months.Last().MonthNumber);
        }

        [Fact]
        public async Task An_unknown_company_gives_no_data()
        {
            // An unknown company gives a null result or an empty collection instead of throwing.
            Assert.Null(await new CompanyDetailService().GetCompanyDetails("No Such Company"));
            Assert.Empty(await HsnService.GetHsnMasterAsync("No Such Company"));
            Assert.Empty(await SalesVoucherBulkPull.PullAllAsync(QueueTallyGateway.PostAsync, "No Such Company", YearStart, YearEnd));
        }
    }
}

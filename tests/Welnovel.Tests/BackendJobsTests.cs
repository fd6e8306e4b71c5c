/*
 * Checks the back-end services over HTTP against a test server that records every posted body and
 * returns them on a GET of the same path. So each test posts through a service and then reads back
 * what arrived. The tests cover sign-in and its failure messages, registration and the client
 * limit, financial years, web settings, every report endpoint, and the company-details sync. All
 * tests share one server, so assertions look for a matching body (Contains, Last) instead of
 * counting bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Welnovel.Models;
using Welnovel.Services;
using Xunit;

// The program writes each request's PDF to one fixed file, so tests that sync run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welnovel.Tests
{
    // Runs against stubs/backend.py on the ApiBaseUrl of the tests' App.config, serving stubs/backend_data.json.
    public class BackendJobsTests
    {
        // The stand-in answers a GET on an endpoint with the bodies posted there.
        public static async Task<JArray> Posted(string path) =>
            JArray.Parse(await new HttpClient().GetStringAsync(DatabaseConnection.ApiBaseUrl + path));

        /// <summary>
        /// Also shows that an unreachable server gives a reply with a message instead of an
        /// exception.
        /// </summary>
        [Fact]
        public async Task Sign_in_gives_the_company_and_a_wrong_password_the_server_message()
        {
            using (var auth = new AuthService(DatabaseConnection.ApiBaseUrl))
            {
                LoginResponse ok = await auth.LoginAsync("asha@sunrisetraders.in", "Sunrise@2026");
                Assert.True(ok.status);
                // The company master id is read from the reply data as a JSON object.
                Assert.Equal(7, (int)((JObject)ok.data)["companymasterid"]);
                // The server's own message passes through unchanged on a wrong password.
                LoginResponse wrong = await auth.LoginAsync("asha@sunrisetraders.in", "sunrise");
                Assert.False(wrong.status);
                Assert.Equal("Invalid username or password.", wrong.message);
            }
            // Nothing listens on port 1, so the connection fails, and LoginAsync still returns a
            // reply whose message starts with "Server error".
            using (var down = new AuthService("http://127.0.0.1:1/api/"))
                Assert.StartsWith("Server error", (await down.LoginAsync("a", "b")).message);
        }

        [Fact]
        public async Task Registering_adds_a_client_and_the_limit_check_refuses_past_it()
        {
            var companies = new CompanyService();
            // Master id 8 is already at its limit and 7 is not; Form1 runs this check before
            // registering.
            Assert.False(await companies.CheckCompanyClientLimitAsync(8));
            Assert.True(await companies.CheckCompanyClientLimitAsync(7));
            using (var auth = new AuthService(DatabaseConnection.ApiBaseUrl))
                Assert.True((await auth.CreateCompanyAndUserAsync("asha@sunrisetraders.in", "Sunrise@2026", "Lakeview Stores", 7)).status);
            // The created client body carries the typed trade name, username and password.
            Assert.Contains(await Posted("Client/CreateNewClient"), b => (string)b["tradename"] == "Lakeview Stores"
                && (string)b["username"] == "asha@sunrisetraders.in" && (string)b["password"] == "Sunrise@2026");
            // After registering, the new client shows up in master 7's list, while master 8's list
            // still holds only its one existing client.
            Assert.Contains("Lakeview Stores", (await companies.LoadCompanyListAsync(7)).Select(c => c.tallyname));
            Assert.Equal(new[] { "Old Mill Traders" }, (await companies.LoadCompanyListAsync(8)).Select(c => c.tallyname));
        }

        [Fact]
        public async Task Financial_years_are_listed_with_their_dates()
        {
            var years = await new FinancialYearService().LoadFinancialYearsAsync();
            // Single also proves that exactly one year carries the current flag.
            var current = years.Single(y => y.iscurrentyear);
            Assert.Equal("2026-27", current.yearname);
            Assert.Equal(new DateTime(2026, 4, 1), current.startdate);
            Assert.Equal(new DateTime(2027, 3, 31), current.enddate);
            // Assert.ThrowsAsync requires the exact type, so an unreachable base URL must surface
            // as a plain Exception, not a subclass.
            await Assert.ThrowsAsync<Exception>(() => new FinancialYearService("http://127.0.0.1:19080/none/").LoadFinancialYearsAsync());
        }

        [Fact]
        public async Task Web_settings_give_a_value_a_list_or_the_reason_none_was_found()
        {
            var settings = new WebSettingsService();
            Assert.Equal("1.0.0", await settings.GetValueAsync("VB_VERSION"));
            Assert.Equal(new[] { "Automatic", "Manual" }, (await settings.GetItemsAsync("SYNC_TYPE")).Select(i => i.Text));
            // A missing key does not throw; it returns a result with Ok false and a message naming
            // the key.
            WebSettingResult missing = await settings.GetAsync("NO_SUCH_SETTING");
            Assert.False(missing.Ok);
            Assert.Equal("no value for 'NO_SUCH_SETTING' in reply", missing.Message);
            // The raw response holds keys (AUTO, MANUAL) that differ from the item texts
            // GetItemsAsync gave, so the two calls expose different fields.
            WebSettingResponse reply = await new LanberoApiService().GetWebSettingsAsync("SYNC_TYPE");
            Assert.True(reply.Status);
            Assert.Equal(new[] { "AUTO", "MANUAL" }, reply.Data.Select(s => s.Key));
        }

        [Fact]
        public async Task Every_report_post_reaches_its_endpoint_and_a_failing_reply_gives_false()
        {
            var api = new LanberoApiService();
            // Client id 9001 tags every model, so its bodies can be told apart from those of other
            // tests.
            var balance = new BalanceSheetData { ClientMasterId = 9001, JsonDocument = "{}", tmonth = "Apr" };
            var profitLoss = new ProfitLossData { ClientMasterId = 9001, JsonDocument = "{}", tmonth = "Apr" };
            var ratio = new TallyRatioViewModel { clientmasterid = 9001, workingcapital = 12.5m };
            var ledger = new LedgerData { ClientMasterId = 9001, parentkey = "Sundry Debtors" };
            var client = new ClientModel { tallyname = "Harbor Foods", companymasterid = 7 };
            var invoice = new TallyInvoiceModel { tallyinvoicedetails = new List<TallyInvoiceDetails> { new TallyInvoiceDetails { invoiceno = "S/900", clientmasterid = 9001 } } };
            var sync = new SyncViewModel { clientmasterid = 9001, syncstatus = "Success" };
            var ledgerDoc = new LedgerDocModel { ledgerdocdetails = new List<LedgerDocDetails> { new LedgerDocDetails { clientmasterid = 9001, ledgername = "Kiran Stores" } } };
            var opened = new VBOpenedModel { clientmasterid = 9001 };
            var ticket = new TicketViewModel { clientmasterid = 9001 };
            Assert.True(await api.CreateNewBalancesheetAsync(balance));
            Assert.True(await api.CreateProfitLossAsync(profitLoss));
            Assert.True(await api.CreateRatioAnalysisAsync(ratio));
            Assert.True(await api.CreateLedgerAsync(ledger));
            Assert.True(await api.CreateNewClientAsync(client));
            Assert.True(await api.CreateTaxInvoiceAsync(invoice));
            Assert.True(await api.UpdateLastSyncAsync(sync));
            Assert.True(await api.CreateNewLedgerDoc(ledgerDoc));
            // This call posts the ledger-document model too, to the LoadLastSyncByClient path, as
            // the table below records.
            Assert.True(await api.LastSyncByClient(ledgerDoc));
            Assert.True(await api.UpdatedVBOpenedat(opened));
            Assert.True(await api.CreateNewTicket(ticket));
            // Pairs each endpoint path with the model that was sent to it.
            var sent = new (string path, object model)[]
            {
                ("Job/CreateNewBalancesheet", balance), ("Job/CreateNewProfitLoss", profitLoss), ("Job/CreateRatioAnalysis", ratio),
                ("Job/CreateNewLedger", ledger), ("Client/CreateNewClient", client), ("Job/CreateNewTallyInvoice", invoice),
                ("WelnoVel/UpdateLastSync", sync), ("Job/CreateNewLedgerDoc", ledgerDoc), ("WelnoVel/LoadLastSyncByClient", ledgerDoc),
                ("WelnoVel/UpdatedVBOpenedat", opened), ("Ticket/CreateNewTicket", ticket),
            };
            foreach (var (path, model) in sent)
                Assert.Contains(await Posted(path), body => JToken.DeepEquals(JToken.FromObject(model), body));

            // The server fails for id 404404, and the method reports this as false instead of
            // throwing.
            Assert.False(await api.UpdateClientInfoById(new UpdateClientModel { clientmasterid = 404404 }));
        }

        [Fact]
        public async Task Company_details_sync_posts_the_tally_company_info_to_its_client()
        {
            // Registers a fresh client, so the body picked below cannot belong to another test.
            int clientId = await DocumentJobsTests.NewClientAsync();
            var year = new FinancialYearModel { financialyearid = 4, startdate = TallyJobsTests.YearStart, enddate = TallyJobsTests.YearEnd };

            await new CompanyDetailService().SyncAsync(clientId, TallyJobsTests.Company, year);

            // Last takes the newest update for this client; infojson arrives as a nested object.
            JToken info = (await Posted("Client/UpdateClientInfoById")).Last(b => (int)b["clientmasterid"] == clientId)["infojson"];
            Assert.Equal("27AABCS1234F1Z5", (string)info["gstin"]);
            Assert.Equal("9820012345", (string)info["mobile"]);
            Assert.Equal("12 Market Road, Andheri East, Mumbai", (string)info["address"]);
        }
    }
}

/*
 * Drives the main window's flow from sign-in to sync. Login stores the company master id from the
 * server's reply, and registration and list loading both send that id, so they only make sense
 * after a successful login. LoadListsAsync fills the client and year combo boxes, and SyncAsync
 * works on whatever those boxes hold. SyncAsync runs its steps in a fixed order: company details,
 * then invoice read and post, then pending document requests. The first exception skips the
 * remaining steps, but the last-sync report is still posted with the outcome. Every result is
 * appended to the status list, which is the only feedback the window gives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Welnovel.Models;
using Welnovel.Properties;
using Welnovel.Services;

namespace Welnovel
{
    /// <summary>
    /// The main window: sign-in, registering the Tally company as a client, choosing client and
    /// financial year, and the sync of company details, invoices, pending documents and the
    /// last-sync report. Each step's outcome goes to the status list.
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// Set by a successful login. It is 0 before any login, and also when the reply data is not
        /// an object or lacks "companymasterid". Registration and list loading send it as is, so
        /// calling them before login sends 0.
        /// </summary>
        private int companyMasterId;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Appends instead of replacing, so the list keeps the whole session in order; Form1Tests
        /// reads both its first and its last entry.
        /// </summary>
        private void Status(string text) => lstStatus.Items.Add(text);

        /// <summary>
        /// Log pruning runs at load, before any login. The Tally exchange log is purged with a
        /// two-day cut-off, so an entry written just before must survive; Form1Tests checks this
        /// under a culture whose time separator differs.
        /// </summary>
        internal void Form1_Load(object sender, EventArgs e)
        {
            LogCleanupService.CleanOldLogs();
            TallyLogService.PurgeOlderThan(TimeSpan.FromDays(2));
        }

        /// <summary>
        /// The handlers only forward to the awaitable methods, so tests can call and await the same
        /// work without clicking.
        /// </summary>
        internal async void btnLogin_Click(object sender, EventArgs e) => await LoginAsync();

        internal async void btnRegister_Click(object sender, EventArgs e) => await RegisterAsync();

        internal async void btnSync_Click(object sender, EventArgs e) => await SyncAsync();

        internal async Task LoginAsync()
        {
            // The auth service is disposed before the lists load; LoadListsAsync creates its own
            // services.
            using (var auth = new AuthService(DatabaseConnection.ApiBaseUrl))
            {
                LoginResponse reply = await auth.LoginAsync(txtUsername.Text, txtPassword.Text);
                // A failed login returns before companyMasterId is touched, so an id from an
                // earlier successful login stays in place and the lists are not reloaded.
                if (reply.status != true)
                {
                    Status("Login failed: " + reply.message);
                    return;
                }
                // Example: when data is {"companymasterid": 7}, the field becomes 7, as the test
                // back end answers for the right password.
                companyMasterId = (reply.data as JObject)?["companymasterid"]?.Value<int>() ?? 0;
                Status("Login OK: " + reply.message);
            }
            await LoadListsAsync();
        }

        internal async Task RegisterAsync()
        {
            try
            {
                // The limit check runs before anything is created; when it returns false, no
                // request to create is sent. With the test data, master id 8 is refused and 7 is
                // allowed.
                if (!await new CompanyService().CheckCompanyClientLimitAsync(companyMasterId))
                {
                    Status("Client limit reached: the company cannot be registered.");
                    return;
                }
                using (var auth = new AuthService(DatabaseConnection.ApiBaseUrl))
                {
                    // Reuses the login fields as the new user's credentials and sends the text of
                    // txtTallyCompany as the client's name.
                    LoginResponse reply = await auth.CreateCompanyAndUserAsync(txtUsername.Text, txtPassword.Text, txtTallyCompany.Text, companyMasterId);
                    // A failed reply is only reported; the lists are still reloaded below.
                    Status((reply.status == true ? "Registered: " : "Register failed: ") + reply.message);
                }
                // Reloading puts the new client into cmbClient, which is where Form1Tests picks it
                // up.
                await LoadListsAsync();
            }
            catch (Exception ex)
            {
                // Catches failures from the limit check and from the create call; LoadListsAsync
                // reports its own.
                Status("Register failed: " + ex.Message);
            }
        }

        private async Task LoadListsAsync()
        {
            try
            {
                List<ClientModel> clients = await new CompanyService().LoadCompanyListAsync(companyMasterId);
                cmbClient.DataSource = clients;
                cmbClient.DisplayMember = nameof(ClientModel.tallyname);
                List<FinancialYearModel> years = await new FinancialYearService(DatabaseConnection.ApiBaseUrl).LoadFinancialYearsAsync();
                cmbYear.DataSource = years;
                cmbYear.DisplayMember = nameof(FinancialYearModel.yearname);
                // Prefers the year flagged as current and falls back to the first one. With an
                // empty list the selection is null, and SyncAsync then refuses to run.
                cmbYear.SelectedItem = years.FirstOrDefault(y => y.iscurrentyear) ?? years.FirstOrDefault();
                Status($"Loaded {clients.Count} client(s) and {years.Count} financial year(s).");
            }
            catch (Exception ex)
            {
                Status("Loading lists failed: " + ex.Message);
            }
        }

        internal async Task SyncAsync()
        {
            // The as casts give null when nothing is selected, which the check below turns into a
            // status message.
            var client = cmbClient.SelectedItem as ClientModel;
            var year = cmbYear.SelectedItem as FinancialYearModel;
            if (client == null || year == null)
            {
                Status("Choose a client and a financial year first.");
                return;
            }
            string error = null;
            // Becomes true only after the invoice read from Tally returns. A failure in the
            // company-details step or in that read therefore reports false.
            bool tallyReachable = false;
            try
            {
                await new CompanyDetailService().SyncAsync(client.clientmasterid, client.tallyname, year);
                Status("Company details synced.");

                List<TaxInvoiceResponse> invoices = await TaxInvoiceService.GetAllTaxInvoicesAsync(client.tallyname, year.startdate, year.enddate);
                tallyReachable = true;
                // The read is given only the company name and the dates, so the client and year
                // ids are stamped here before posting.
                foreach (var invoice in invoices)
                {
                    invoice.ClientMasterId = client.clientmasterid;
                    invoice.FinancialYearId = year.financialyearid;
                }
                // Posting an empty list returns false, so a year without invoices shows "posted:
                // no" and the sync still goes on.
                bool posted = await new TaxInvoiceService().CreateNewTallyInvoicesAsync(invoices);
                Status($"Invoices: {invoices.Count} read, posted: {(posted ? "OK" : "no")}.");

                // The dates are sent as dd-MMM-yyyy text, and MMM takes the current culture's
                // month abbreviation. Both the range fields and the year fields get the financial
                // year's bounds.
                await new DocumentRequestService().LoadPendingDocumentRequest(new TallyRequestModel
                {
                    companyname = client.tallyname,
                    clientmasterid = client.clientmasterid,
                    financialyearid = year.financialyearid,
                    startdate = year.startdate.ToString("dd-MMM-yyyy"),
                    enddate = year.enddate.ToString("dd-MMM-yyyy"),
                    yearstartdate = year.startdate.ToString("dd-MMM-yyyy"),
                    yearenddate = year.enddate.ToString("dd-MMM-yyyy"),
                });
                Status("Pending document requests processed.");
            }
            catch (Exception ex)
            {
                // Only the failing step's message is kept; the steps after it never run.
                error = ex.Message;
                Status("Sync failed: " + ex.Message);
            }

            // Sits outside the try, so the report goes out after a success and after a failure
            // alike. It marks the sync as manual and sends local time, not UTC.
            bool reported = await new LanberoApiService().UpdateLastSyncAsync(new SyncViewModel
            {
                clientmasterid = client.clientmasterid,
                synctype = "Manual",
                versionnumber = Settings.Default.VB_VERSION,
                machinename = Environment.MachineName,
                syncstatus = error == null ? "Success" : "Failed",
                syncerror = error,
                tallyreachable = tallyReachable,
                clientlocaltime = DateTime.Now,
            });
            Status("Last sync report: " + (reported ? "OK" : "failed"));
        }
    }
}

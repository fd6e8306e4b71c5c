/*
 * Runs one user session through Form1 without showing it. The session covers the start-up log
 * purge, a failed and then a successful login, registering the Tally company, choosing it and the
 * current year, and a sync. It then reads the back end's recorded bodies to confirm that each sync
 * step arrived for that client. The steps share the form's state, so their order matters: the
 * lists fill only after login, and sync needs the client that RegisterAsync added.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Welnovel.Models;
using Welnovel.Services;
using Xunit;

namespace Welnovel.Tests
{
    // Drives the main window's handlers as a user would, against the stand-ins that tests/run.sh starts.
    public class Form1Tests
    {
        [Fact]
        public async Task Sign_in_register_and_sync_leave_the_company_books_in_the_back_end()
        {
            // Without a message loop here, the window's awaits must not wait for the WinForms context.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            using (var form = new Form1())
            {
                // An entry logged under a culture that writes "17.05" for "17:05" outlives the start's purge.
                string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welnovel", "Logs.txt");
                // Deleting the log first means the assertion below can only see this run's entry.
                if (File.Exists(log)) File.Delete(log);
                var culture = CultureInfo.CurrentCulture;
                // Under fi-FI the time is written with a dot, which is the case the purge has to
                // survive.
                CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
                TallyLogService.Write("TEST", "kept by the purge");
                form.Form1_Load(form, EventArgs.Empty);
                // The culture is restored before login, so the status texts and dates below use
                // the original culture.
                CultureInfo.CurrentCulture = culture;
                Assert.Contains("kept by the purge", File.ReadAllText(log));
                form.txtUsername.Text = "asha@sunrisetraders.in";
                form.txtPassword.Text = "sunrise";
                await form.LoginAsync();
                // The failed login is the first status entry.
                Assert.Equal("Login failed: Invalid username or password.", form.lstStatus.Items[0]);

                form.txtPassword.Text = "Sunrise@2026";
                await form.LoginAsync();
                form.txtTallyCompany.Text = TallyJobsTests.Company;
                await form.RegisterAsync();
                // The same company is also registered by other tests, so Last picks the client
                // this run just added.
                var client = form.cmbClient.Items.Cast<ClientModel>().Last(c => c.tallyname == TallyJobsTests.Company);
                form.cmbClient.SelectedItem = client;
                // The current year was preselected by LoadListsAsync.
                Assert.Equal("2026-27", ((FinancialYearModel)form.cmbYear.SelectedItem).yearname);
                await form.SyncAsync();

                // The report line is always the last entry SyncAsync writes.
                Assert.Equal("Last sync report: OK", form.lstStatus.Items[form.lstStatus.Items.Count - 1]);
                int id = client.clientmasterid;
                Assert.Contains(await BackendJobsTests.Posted("Client/UpdateClientInfoById"), b => (int)b["clientmasterid"] == id);
                // Exactly two invoices for this client and year match the two vouchers read from
                // Tally.
                Assert.Equal(2, (await BackendJobsTests.Posted("Job/CreateNewTallyInvoice"))
                    .SelectMany(b => b["tallyinvoicedetails"]).Count(d => (int?)d["clientmasterid"] == id && (int?)d["financialyearid"] == 4));
                Assert.Contains(await BackendJobsTests.Posted("DocumentRequest/UpdateDocumentUrlById"), b => (int)b["clientmasterid"] == id);
                var sync = (await BackendJobsTests.Posted("WelnoVel/UpdateLastSync")).Last(b => (int?)b["clientmasterid"] == id);
                Assert.Equal("Success", (string)sync["syncstatus"]);
                Assert.True((bool)sync["tallyreachable"]);
            }
        }
    }
}

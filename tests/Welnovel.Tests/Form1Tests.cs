using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Welnovel.Models;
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
                form.Form1_Load(form, EventArgs.Empty);
                form.txtUsername.Text = "asha@sunrisetraders.in";
                form.txtPassword.Text = "sunrise";
                await form.LoginAsync();
                Assert.Equal("Login failed: Invalid username or password.", form.lstStatus.Items[0]);

                form.txtPassword.Text = "Sunrise@2026";
                await form.LoginAsync();
                form.txtTallyCompany.Text = TallyJobsTests.Company;
                await form.RegisterAsync();
                var client = form.cmbClient.Items.Cast<ClientModel>().Last(c => c.tallyname == TallyJobsTests.Company);
                form.cmbClient.SelectedItem = client;
                Assert.Equal("2026-27", ((FinancialYearModel)form.cmbYear.SelectedItem).yearname);
                await form.SyncAsync();

                Assert.Equal("Last sync report: OK", form.lstStatus.Items[form.lstStatus.Items.Count - 1]);
                int id = client.clientmasterid;
                Assert.Contains(await BackendJobsTests.Posted("Client/UpdateClientInfoById"), b => (int)b["clientmasterid"] == id);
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

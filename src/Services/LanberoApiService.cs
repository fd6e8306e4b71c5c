/*
 * Posts each model as JSON to a fixed web service and reports only whether the call succeeded.
 * Every public method appends a controller and action path to baseurl and hands the model to
 * PostJsonAsync. PostJsonAsync serializes the model with Newtonsoft.Json and sends it through one
 * static HttpClient shared by all instances. It writes the status and response body to the console
 * and turns any exception into false. Callers get true only for a success status code, and the
 * response body is never returned to them.
 */
using Welnovel.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    public partial class LanberoApiService
    {
        /// <summary>
        /// This public field is read on every call, so changing it redirects all later requests; it
        /// ends with a slash, so the action paths are appended without one.
        /// </summary>
        public string baseurl = DatabaseConnection.ApiBaseUrl;

        public async Task<bool> CreateNewBalancesheetAsync(BalanceSheetData model)
        {
            string apiUrl = baseurl + "Job/CreateNewBalancesheet";
            return await PostJsonAsync(apiUrl, model);
        }

        public async Task<bool> CreateProfitLossAsync(ProfitLossData model)
        {
            string apiUrl = baseurl + "Job/CreateNewProfitLoss";
            return await PostJsonAsync(apiUrl, model);
        }
        public async Task<bool> CreateRatioAnalysisAsync(TallyRatioViewModel model)
        {
            string apiUrl = baseurl + "Job/CreateRatioAnalysis";
            return await PostJsonAsync(apiUrl, model);
        }
        public async Task<bool> CreateLedgerAsync(LedgerData model)
        {
            string apiUrl = baseurl + "Job/CreateNewLedger";
            return await PostJsonAsync(apiUrl, model);
        }
        public async Task<bool> CreateNewClientAsync(ClientModel model)
        {
            string apiUrl = baseurl + "Client/CreateNewClient";
            return await PostJsonAsync(apiUrl, model);
        }
        public async Task<bool> CreateTaxInvoiceAsync(TallyInvoiceModel model)
        {
            string apiUrl = baseurl + "Job/CreateNewTallyInvoice";
            return await PostJsonAsync(apiUrl, model);
        }
        public async Task<bool> UpdateLastSyncAsync(SyncViewModel model)
        {
            string apiUrl = baseurl + "WelnoVel/UpdateLastSync";
            return await PostJsonAsync(apiUrl, model);
        }        
        public async Task<bool> CreateNewLedgerDoc(LedgerDocModel model)
        {
            string apiUrl = baseurl + "Job/CreateNewLedgerDoc";
            return await PostJsonAsync(apiUrl, model);
        }

        /// <summary>
        /// Like the other methods, this returns only whether the POST got a success status code;
        /// any data in the reply goes to the console, not to the caller.
        /// </summary>
        public async Task<bool> LastSyncByClient(LedgerDocModel model)
        {
            string apiUrl = baseurl + "WelnoVel/LoadLastSyncByClient";
            return await PostJsonAsync(apiUrl, model);
        }

        public async Task<bool> UpdatedVBOpenedat(VBOpenedModel model)
        {
            string apiUrl = baseurl + "WelnoVel/UpdatedVBOpenedat";
            return await PostJsonAsync(apiUrl, model);
        }
        public async Task<bool> CreateNewTicket(TicketViewModel model)
        {
            string apiUrl = baseurl + "Ticket/CreateNewTicket";
            return await PostJsonAsync(apiUrl, model);
        }
        public async Task<bool> UpdateClientInfoById(UpdateClientModel model)
        {
            string apiUrl = baseurl + "Client/UpdateClientInfoById";
            return await PostJsonAsync(apiUrl, model);
        }
        /// <summary>
        /// The body is read and logged before EnsureSuccessStatusCode, so error replies are logged
        /// too. For example, a 404 prints "Status: NotFound" and the body, then
        /// EnsureSuccessStatusCode throws HttpRequestException and the first catch returns false.
        /// </summary>
        private async Task<bool> PostJsonAsync<T>(string url, T data)
        {
            try
            {
                var json = JsonConvert.SerializeObject(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // Connection failures such as an unreachable host throw HttpRequestException here,
                // and the underlying cause is usually in InnerException, which the first catch
                // also prints.
                var response = await _httpClient.PostAsync(url, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Status: {response.StatusCode}");
                Console.WriteLine("Response: " + responseBody);

                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (HttpRequestException httpEx)
            {
                Console.WriteLine("HTTP error: " + httpEx.Message);
                if (httpEx.InnerException != null)
                {
                    Console.WriteLine("Inner: " + httpEx.InnerException.Message);
                }
                return false;
            }
            catch (Exception ex)
            {
                // DEV-friendly: see the real error in the console
                Console.WriteLine("Other error: " + ex.Message);
                // Serialization errors and the TaskCanceledException that HttpClient raises on a
                // timeout land here, so callers still get false rather than an exception.
                return false;
            }
        }

        // Reusable, avoids socket exhaustion
        private static readonly HttpClient _httpClient = new HttpClient();

    }
}

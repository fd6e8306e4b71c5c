using Welnovel.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    /// <summary>
    /// Posts models as JSON to endpoints under baseurl. Every instance shares one static
    /// HttpClient.
    /// </summary>
    public class LanberoApiService
    {
        /// <summary>
        /// This is public and mutable, so changing it moves every endpoint of this instance. It
        /// must end with a slash because paths are appended to it directly.
        /// </summary>
        public string baseurl = "https://webapi.sydetia.example/api/";
        /// <summary>
        /// Static so that all instances reuse one connection pool. It keeps the default HttpClient
        /// timeout.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public LanberoApiService() { }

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
        /// Reports only whether the request succeeded. The response body is written to the console
        /// and then discarded.
        /// </summary>
        public async Task<bool> LastSyncByClient(LedgerDocModel model)
        {
            string apiUrl = baseurl + "WelnoVel/LoadLastSyncByClient";
            return await PostJsonAsync(apiUrl, model);
        }

        public async Task<WebSettingResponse> GetWebSettingsAsync(string domain)
        {
            string apiUrl = baseurl + "Websettings/GetWebSettingsValueList";

            var requestModel = new { SettingName = domain };

            try
            {
                var content = new StringContent(
                    JsonConvert.SerializeObject(requestModel),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PostAsync(apiUrl, content);
                var json = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Status: {response.StatusCode}");
                Console.WriteLine("Response: " + json);

                // Checked after logging so that the body of an error response still reaches the
                // console.
                response.EnsureSuccessStatusCode();

                // Returns null when the body is empty or is the literal null.
                return JsonConvert.DeserializeObject<WebSettingResponse>(json);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching WebSettings: " + ex.Message);
                // Every failure, including a non-success status, comes back as Status false with
                // the exception message.
                return new WebSettingResponse
                {
                    Status = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns true only for a 2xx status. Transport errors, non-success codes and
        /// serialization failures all give false and are never thrown.
        /// </summary>
        private async Task<bool> PostJsonAsync<T>(string url, T data)
        {
            try
            {
                var json = JsonConvert.SerializeObject(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(url, content);
                var responseContent = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Status: {response.StatusCode}");
                Console.WriteLine("Response: " + responseContent);

                // Throws HttpRequestException for non-2xx codes, which the first catch below turns
                // into false.
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (HttpRequestException httpEx)
            {
                Console.WriteLine("HTTP error: " + httpEx.Message);
                if (httpEx.InnerException != null)
                    Console.WriteLine("Inner: " + httpEx.InnerException.Message);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Other error: " + ex.Message);
                return false;
            }
        }
    }
}

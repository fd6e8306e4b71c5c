/*
 * Fetches the financial years from the web API with an empty JSON body and returns the rows under
 * data.table, or an empty list when the reply reports failure or has no table.
 */
using Welnovel.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    public class FinancialYearService
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        /// <summary>
        /// baseApiUrl is joined by plain concatenation, so it must end with a slash; each instance
        /// owns a client with a 30-second timeout.
        /// </summary>
        public FinancialYearService(string baseApiUrl = "https://webapi.sydetia.example/api/")
        {
            _baseUrl = baseApiUrl;
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        public async Task<List<FinancialYearModel>> LoadFinancialYearsAsync()
        {
            var apiUrl = _baseUrl + "WebSettings/loadFinancialYearList";

            var emptyJson = new StringContent("{}", Encoding.UTF8, "application/json");

            try
            {
                var response = await _httpClient.PostAsync(apiUrl, emptyJson);
                // Non-success status codes throw here and end up in the catch below.
                response.EnsureSuccessStatusCode();

                var resultString = await response.Content.ReadAsStringAsync();

                var apiResult = JsonConvert.DeserializeObject<FinancialYearApiResponse>(resultString);

                if (apiResult != null && apiResult.status)
                {
                    if (apiResult.data?.table != null)
                        return apiResult.data.table;
                }

                return new List<FinancialYearModel>();
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception whose message prefixes the
                // original; the original exception object is not attached.
                throw new Exception("Failed to load financial years: " + ex.Message);
            }
        }
    }
}

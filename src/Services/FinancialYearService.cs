/*
 * Loads the financial-year list from the web API. Each instance has its own HttpClient with a
 * 30-second timeout. An empty JSON object is posted, and the table from a successful response is
 * returned. Any failure is rethrown as a single exception.
 */
using Welnovel.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    public class FinancialYearService
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        /// <summary>
        /// A null argument falls back to the configured API base URL; the endpoint path is appended
        /// directly, so the base must end with a separator.
        /// </summary>
        public FinancialYearService(string baseApiUrl = null)
        {
            _baseUrl = baseApiUrl ?? DatabaseConnection.ApiBaseUrl;
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        public async Task<List<FinancialYearModel>> LoadFinancialYearsAsync()
        {
            string endpoint = _baseUrl + @"WebSettings/loadFinancialYearList";

            // Create empty JSON body since GetFinancialYears doesn't need parameters
            var emptyData = new { };
            // The body serializes to "{}", which is all this endpoint receives.
            var content = new StringContent(JsonConvert.SerializeObject(emptyData), Encoding.UTF8, "application/json");

            try
            {
                HttpResponseMessage response = await _httpClient.PostAsync(endpoint, content);
                // A non-success status throws here and is turned into the wrapped exception below.
                response.EnsureSuccessStatusCode();

                string responseContent = await response.Content.ReadAsStringAsync();
                var apiResponse = JsonConvert.DeserializeObject<FinancialYearApiResponse>(responseContent);

                // A false status, a null body or a missing table all give an empty list rather
                // than an error.
                if (apiResponse != null && apiResponse.status && apiResponse.data?.table != null)
                {
                    return apiResponse.data.table;
                }

                return new List<FinancialYearModel>();
            }
            catch (Exception ex)
            {
                // Timeouts, HTTP errors and JSON errors all surface as a plain Exception whose
                // message adds a prefix to the original one.
                throw new Exception($"Failed to load financial years: {ex.Message}");
            }
        }
    }
}

/*
 * Calls two company endpoints with a companymasterid and reads the status/message/data reply
 * through HttpResultViewModel. CheckCompanyClientLimitAsync turns every failure into false, while
 * LoadCompanyListAsync logs and rethrows, so its callers must handle exceptions. Neither method
 * checks the HTTP status code; the body is parsed whatever the status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welnovel.Models;

namespace Welnovel.Services
{
    public class CompanyService
    {
        /// <summary>
        /// One static client with the default timeout, shared by all instances.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private static readonly string BaseUrl = DatabaseConnection.ApiBaseUrl;

        public async Task<bool> CheckCompanyClientLimitAsync(int companyMasterId)
        {
            try
            {
                string url = BaseUrl + "Company/CheckCompanyClientLimit/";
                var content = new StringContent(JsonConvert.SerializeObject(new { companymasterid = companyMasterId }), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(url, content);
                var result = await response.Content.ReadAsStringAsync();
                
                LogService.Log("CheckCompanyClientLimit response: " + result);
                var viewModel = JsonConvert.DeserializeObject<HttpResultViewModel>(result);
                // False covers a false status, an undeserializable reply and any exception alike.
                return viewModel?.status == true;
            }
            catch (Exception ex)
            {
                LogService.Log("CheckCompanyClientLimit error: " + ex.Message);
                return false;   
            }
        }

        public async Task<List<ClientModel>> LoadCompanyListAsync(int companyMasterId)
        {
            try
            {
                string url = BaseUrl + "Client/LoadClientNameByCompanyId/"; 
                var content = new StringContent(JsonConvert.SerializeObject(new { companymasterid = companyMasterId }), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(url, content);
                var result = await response.Content.ReadAsStringAsync();
                
                var viewModel = JsonConvert.DeserializeObject<HttpResultViewModel>(result);
                // A false status throws with the server's message, which the catch logs and
                // rethrows.
                if (viewModel == null || !viewModel.status)
                    throw new Exception(viewModel?.message ?? "API error or null");

                JObject dataContainer = viewModel.data as JObject;
                if (dataContainer != null)
                {
                    // Clients are expected as a data.table array mapped onto ClientModel; any
                    // other shape throws with the full reply text.
                    JArray dataArray = dataContainer["table"] as JArray;
                    if (dataArray != null)
                        return dataArray.ToObject<List<ClientModel>>() ?? new List<ClientModel>();
                }
                
                throw new Exception("Unexpected data format: " + result);
            }
            catch (Exception ex)
            {
                LogService.Log("CompanyService error: " + ex.Message);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }
    }
}

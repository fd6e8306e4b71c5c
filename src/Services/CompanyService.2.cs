/*
 * Queries the web API for a company's client limit and its client list, both keyed by a company
 * master id sent as a JSON body. All instances share one static HttpClient. The limit check turns
 * every failure into false, while the list loader validates the reply's shape and rethrows after
 * logging, so callers of the list loader must handle exceptions.
 */
using Welnovel.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    public class CompanyService
    {
        /// <summary>
        /// Static, so every CompanyService instance reuses the same client and its connections; no
        /// timeout is set, so the HttpClient default applies.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private const string BaseUrl = "https://webapi.sydetia.example/api/";
        public async Task<bool> CheckCompanyClientLimitAsync(int companyMasterId)
        {
            try
            {
                var apiUrl = "https://webapi.sydetia.example/api/Company/CheckCompanyClientLimit/";
                var json = JsonConvert.SerializeObject(new { companymasterid = companyMasterId });
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(apiUrl, content);
                var response1 = await response.Content.ReadAsStringAsync();
                LogService.Log("CheckCompanyClientLimit response: " + response1);

                var result = JsonConvert.DeserializeObject<HttpResultViewModel>(response1);
                // False covers both a denied limit and an unreadable or failed reply, so callers
                // cannot tell them apart from the return value.
                return result != null ? result.status : false;
            }
            catch (Exception ex)
            {
                LogService.Log("CheckCompanyClientLimit error: " + ex.Message);
                return false; // return false if API fails
            }
        }

        public async Task<List<ClientModel>> LoadCompanyListAsync(int companyMasterId)
        {
            try
            {
                var apiUrl = "https://webapi.sydetia.example/api/Client/LoadClientNameByCompanyId/";
                var json = JsonConvert.SerializeObject(new { companymasterid = companyMasterId });
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(apiUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                var jsonResponse = JsonConvert.DeserializeObject<HttpResultViewModel>(responseString);

                // A reply with status false becomes an exception carrying the server's message, or
                // a fixed text when the reply itself is null.
                if (jsonResponse == null || !jsonResponse.status)
                    throw new Exception(jsonResponse?.message ?? "API error or null");

                // The list is expected at data.table as a JSON array; data of any other type fails
                // the cast and falls through to the throw below.
                var dataObj = jsonResponse.data as JObject;

                if (dataObj != null)
                {
                    var tableToken = dataObj["table"] as JArray;
                    if (tableToken != null)
                    {
                        // ToObject maps each array element onto ClientModel; an empty array yields
                        // an empty list.
                        var dbList = tableToken.ToObject<List<ClientModel>>() ?? new List<ClientModel>();
                        return dbList;
                    }
                }

                throw new Exception("Unexpected data format: " + responseString);
            }
            catch (Exception ex)
            {
                LogService.Log("CompanyService error: " + ex.Message);
                // The exceptions thrown above also pass through this catch, so every failure is
                // logged once and rethrown with its original stack.
                throw;
            }
        }
    }
}

/*
 * Reads web-setting values by posting a setting name and deserializing the reply into
 * WebSettingResponse, using the baseurl and _httpClient fields of this partial class.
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
        public LanberoApiService() { }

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

                // Status and body are printed before EnsureSuccessStatusCode, so an error reply is
                // still visible on the console.
                Console.WriteLine($"Status: {response.StatusCode}");
                Console.WriteLine("Response: " + json);

                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<WebSettingResponse>(json);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching WebSettings: " + ex.Message);
                // Any failure, including a non-success status, comes back as Status false with the
                // exception message instead of being thrown.
                return new WebSettingResponse
                {
                    Status = false,
                    Message = ex.Message
                };
            }
        }

    }
}

using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    /// <summary>
    /// Sends XML requests to Tally one at a time and returns the reply text. Each exchange and
    /// error is written to TallyLogService; HTTP failures and time-outs reach the caller.
    /// </summary>
    public static class QueueTallyGateway
    {
        private static readonly SemaphoreSlim _queue = new SemaphoreSlim(1, 1);
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        public static async Task<string> PostAsync(string xml)
        {
            await _queue.WaitAsync();
            try
            {
                TallyLogService.Write("REQUEST", xml);
                using (var content = new StringContent(xml ?? "", Encoding.UTF8, "text/xml"))
                {
                    var response = await _httpClient.PostAsync(DatabaseConnection.TallyUrl, content);
                    string body = await response.Content.ReadAsStringAsync();
                    TallyLogService.Write("RESPONSE " + (int)response.StatusCode, body);
                    response.EnsureSuccessStatusCode();
                    return body;
                }
            }
            catch (Exception ex)
            {
                TallyLogService.Write("ERROR", ex.ToString());
                throw;
            }
            finally
            {
                _queue.Release();
            }
        }

        /// <summary>
        /// Escapes every '&amp;' that starts none of the five named entities or a numeric reference.
        /// </summary>
        public static string FixAmpersands(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return xml;
            return Regex.Replace(xml, @"&(?!(?:amp|lt|gt|quot|apos|#\d+|#x[0-9a-fA-F]+);)", "&amp;");
        }
    }
}

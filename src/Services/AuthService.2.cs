/*
 * Calls two account endpoints of a JSON web API and turns every outcome into a LoginResponse
 * instead of letting exceptions reach the caller. The constructor derives both endpoint addresses
 * from one base address and creates a single HttpClient, which Dispose releases, so an instance
 * should be disposed only after its calls finish. Each call serializes a request body with
 * Newtonsoft.Json, posts it, and deserializes the reply into LoginResponse. Any failure becomes a
 * response with status false and a message prefixed by the kind of error.
 */
using Welnovel.Models;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    public class AuthService : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _loginUrl;
        private readonly string _createClientUrl;

        public AuthService(string baseApiUrl)
        {
            // Each AuthService owns its own client; a call still pending after 30 seconds is
            // cancelled, and the resulting exception is reported by the generic catch as a network
            // error.
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(30);

            // TrimEnd('/') leaves exactly one slash at the join, so a base ending in "api/" or in
            // "api" both give "api/User/Login".
            _loginUrl = baseApiUrl.TrimEnd('/') + "/User/Login";
            _createClientUrl = baseApiUrl.TrimEnd('/') + "/Client/CreateNewClient";
        }

        public async Task<LoginResponse> LoginAsync(string username, string password)
        {
            try
            {
                var loginData = new LoginRequest
                {
                    Username = username,
                    Password = password
                };

                var jsonContent = new StringContent(
                    JsonConvert.SerializeObject(loginData),
                    Encoding.UTF8,
                    "application/json"
                );

                // The status code is not checked; the body is deserialized whatever the status, so
                // the server's own status and message fields decide the result.
                var response = await _httpClient.PostAsync(_loginUrl, jsonContent);
                var responseString = await response.Content.ReadAsStringAsync();

                // DeserializeObject returns null for an empty body or a literal null, which falls
                // through to the fallback response below.
                var result = JsonConvert.DeserializeObject<Welnovel.Models.LoginResponse>(responseString);
                if (result != null)
                {
                    return result;
                }

                return new LoginResponse
                {
                    status = false,
                    message = "Invalid response from server."
                };
            }
            catch (JsonException jx)
            {
                // A body that is not valid JSON for LoginResponse, such as an HTML error page, is
                // logged in full and reported by its message.
                LogService.Log(jx.ToString());
                return new LoginResponse { status = false, message = "JSON parse error: " + jx.Message };
            }
            catch (HttpRequestException httpEx)
            {
                LogService.Log(httpEx.ToString());
                return new LoginResponse { status = false, message = "Server error: " + httpEx.Message };
            }
            catch (Exception ex)
            {
                // Everything else, including the timeout cancellation, lands here; this clause
                // must stay last, because C# rejects a catch placed after one for a base type.
                LogService.Log(ex.ToString());
                return new LoginResponse { status = false, message = "Network error: " + ex.Message };
            }
        }

        // ✅ NEW METHOD FOR CLIENT CREATION
        public async Task<LoginResponse> CreateCompanyAndUserAsync(string username, string password, string tallyCompanyName, int companyMasterId)
        {
            try
            {
                // An anonymous object serializes with these lowercase property names as JSON keys;
                // only the company name and master id go into the body.
                var clientRequest = new
                {
                    tallycompanyname = tallyCompanyName,
                    companymasterid = companyMasterId
                };

                var jsonContent = new StringContent(
                    JsonConvert.SerializeObject(clientRequest),
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await _httpClient.PostAsync(_createClientUrl, jsonContent);
                var responseString = await response.Content.ReadAsStringAsync();

                var result = JsonConvert.DeserializeObject<LoginResponse>(responseString);
                if (result != null)
                {
                    return result;
                }

                return new LoginResponse
                {
                    status = false,
                    message = "Invalid response from creation API."
                };
            }
            catch (JsonException jx)
            {
                // Unlike LoginAsync, the catch clauses here do not log; errors are reported only
                // through the returned message.
                return new LoginResponse { status = false, message = "JSON parse error: " + jx.Message };
            }
            catch (HttpRequestException httpEx)
            {
                return new LoginResponse { status = false, message = "Server error during creation: " + httpEx.Message };
            }
            catch (Exception ex)
            {
                return new LoginResponse { status = false, message = "Creation error: " + ex.Message };
            }
        }

        public void Dispose()
        {
            // Releases the client made in the constructor; a later call to either method throws
            // ObjectDisposedException inside its try, which comes back as a failed response.
            _httpClient?.Dispose();
        }
    }
}

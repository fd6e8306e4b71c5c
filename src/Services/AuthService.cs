/*
 * Sends sign-in and company-registration requests as JSON POSTs to a backend API through one
 * HttpClient that the service owns and releases in Dispose. Both calls read the response body
 * whatever the HTTP status and deserialize it into LoginResponse. Any failure, whether an empty
 * body, bad JSON, a connection error or a timeout, becomes a LoginResponse with status false and a
 * message, so callers check status rather than catch exceptions.
 */
using Welnovel.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Welnovel.Services
{
    public class AuthService : IDisposable
    {
        /// <summary>
        /// One client per service instance, reused for every call until Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _loginUrl;
        private readonly string _createClientUrl;

        public AuthService(string baseApiUrl)
        {
            _httpClient = new HttpClient();
            // Set a 30-second timeout
            _httpClient.Timeout = TimeSpan.FromSeconds(30);

            // TrimEnd('/') removes trailing slashes from the base, so a base ending in / still
            // yields a single slash before User/Login.
            _loginUrl = $"{baseApiUrl.TrimEnd('/')}/User/Login";
            _createClientUrl = $"{baseApiUrl.TrimEnd('/')}/Client/CreateNewClient";
        }

        public async Task<LoginResponse> LoginAsync(string username, string password)
        {
            try
            {
                var loginRequest = new LoginRequest
                {
                    Username = username,
                    Password = password
                };

                var json = JsonConvert.SerializeObject(loginRequest);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // A non-success status code does not throw here. The body is still parsed, so an
                // error payload that fits LoginResponse is returned as is.
                var response = await _httpClient.PostAsync(_loginUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                // An empty body deserializes to null and falls through to the generic failure
                // below.
                var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(responseString);

                if (loginResponse != null)
                {
                    return loginResponse;
                }

                return new LoginResponse
                {
                    status = false,
                    message = "Invalid response from server."
                };
            }
            catch (JsonException jsonEx)
            {
                // JsonException is handled first so malformed bodies report a parse error, and
                // HttpRequestException covers connection failures. Anything else, including the
                // cancellation raised when the 30-second timeout expires, reaches the last handler
                // as a network error.
                LogService.Log(jsonEx.ToString());
                return new LoginResponse
                {
                    status = false,
                    message = $"JSON parse error: {jsonEx.Message}"
                };
            }
            catch (HttpRequestException httpEx)
            {
                LogService.Log(httpEx.ToString());
                return new LoginResponse
                {
                    status = false,
                    message = $"Server error: {httpEx.Message}"
                };
            }
            catch (Exception ex)
            {
                LogService.Log(ex.ToString());
                return new LoginResponse
                {
                    status = false,
                    message = $"Network error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Calls the API to create a client and a user, passing the Tally company name as the trade name.
        /// </summary>
        public async Task<LoginResponse> CreateCompanyAndUserAsync(string username, string password, string tallyCompanyName, int companyMasterId)
        {
            try
            {
                // The payload carries the user's credentials, the trade name and the master id,
                // under lower-case JSON property names.
                var requestPayload = new
                {
                    username = username,
                    password = password,
                    tradename = tallyCompanyName,
                    companymasterid = companyMasterId
                };

                var json = JsonConvert.SerializeObject(requestPayload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(_createClientUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                // The creation endpoint's reply is read into the same LoginResponse shape as
                // sign-in, including the null-body fallback.
                var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(responseString);

                if (loginResponse != null)
                {
                    return loginResponse;
                }

                return new LoginResponse
                {
                    status = false,
                    message = "Invalid response from creation API."
                };
            }
            catch (JsonException jsonEx)
            {
                // Unlike LoginAsync, these handlers return the message without logging the
                // exception.
                return new LoginResponse
                {
                    status = false,
                    message = $"JSON parse error: {jsonEx.Message}"
                };
            }
            catch (HttpRequestException httpEx)
            {
                return new LoginResponse
                {
                    status = false,
                    message = $"Server error during creation: {httpEx.Message}"
                };
            }
            catch (Exception ex)
            {
                return new LoginResponse
                {
                    status = false,
                    message = $"Creation error: {ex.Message}"
                };
            }
        }

        public void Dispose()
        {
            // After this the shared client is disposed, so further calls on this service fail and
            // come back through the catch-all handler.
            _httpClient?.Dispose();
        }
    }
}

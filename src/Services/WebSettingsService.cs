/*
 * Posts a domain name to the settings endpoint and digs a single value or a list of items out of
 * replies of varying shape. GetAsync and GetItemsAsync send the same request through one shared
 * static HttpClient. They then unwrap an optional status/data envelope, JSON held as a string, and
 * a rows container, reading fields through the case-insensitive Prop and ValueOf helpers. GetAsync
 * reports failures through WebSettingResult.Message, GetValueAsync reduces them to null, and
 * GetItemsAsync returns an empty list. Every reply is logged with its status code and a shortened
 * body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welnovel.Services
{
    public class WebSettingResult
    {
        public bool Ok { get; set; }

        /// <summary>The value found for the requested domain, when Ok.</summary>
        public string Value { get; set; }

        /// <summary>What the call returned when Ok is false (HTTP code, empty reply, or exception).</summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Reads shared settings from the Websettings endpoint.
    /// </summary>
    public class WebSettingsService
    {
        private static readonly string BaseUrl = DatabaseConnection.ApiBaseUrl;
        // Shared HttpClient + TLS 1.2.
        private static HttpClient CreateClient()
        {
            // The |= adds TLS 1.2 to the process-wide protocol set without removing the others;
            // any error doing so is ignored.
            try { System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
            // A request that exceeds 30 seconds surfaces as an exception, caught by GetAsync or
            // GetItemsAsync.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Static, so every instance reuses this one client and its connections.
        /// </summary>
        private static readonly HttpClient _http = CreateClient();

        /// <summary>
        /// Returns the value for the domain, or null when the lookup failed.
        /// </summary>
        public async Task<string> GetValueAsync(string domain)
        {
            var r = await GetAsync(domain);
            // Null covers every failure; call GetAsync to see the reason in Message.
            return r.Ok ? r.Value : null;
        }

        public async Task<WebSettingResult> GetAsync(string domain)
        {
            WebSettingResult res = new WebSettingResult();
            try
            {
                string url = BaseUrl + "Websettings/GetWebSettingsValueList";
                // The request body is {"domain": ...}, built from an anonymous object.
                string json = JsonConvert.SerializeObject(new { domain });

                using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage resp = await _http.PostAsync(url, content))
                {
                    string body = await resp.Content.ReadAsStringAsync();
                    // Logged before the status check, so failing replies are recorded too.
                    LogService.Log("WebSettings[" + domain + "] HTTP " + ((int)resp.StatusCode) + " body=" + Cut(body, 600));
                    if (!resp.IsSuccessStatusCode)
                    {
                        res.Message = "HTTP " + ((int)resp.StatusCode) + " " + resp.ReasonPhrase;
                        return res;
                    }

                    JToken t;
                    // A body that is not JSON ends the call with a Message rather than an
                    // exception.
                    try { t = JToken.Parse(body); }
                    catch (Exception pe)
                    {
                        res.Message = "reply is not JSON: " + pe.Message;
                        return res;
                    }

                    // The reply may carry a status/message/data envelope; a failed
                    // status is reported rather than treated as a missing row.
                    JToken status = Prop(t, "status");
                    // A missing or JSON-null status counts as success. A boolean true renders as
                    // "True" and passes the case-insensitive test.
                    if (status != null && status.Type != JTokenType.Null)
                    {
                        string tag = status.ToString().Trim();
                        if (!(tag.Equals("true", StringComparison.OrdinalIgnoreCase)
                              || tag.Equals("success", StringComparison.OrdinalIgnoreCase)
                              || tag.Equals("ok", StringComparison.OrdinalIgnoreCase)
                              || tag == "1"))
                        {
                            JToken m = Prop(t, "message");
                            res.Message = "status=" + tag + (m == null ? "" : " message=" + m);
                            return res;
                        }
                    }

                    // Without a data property, the whole reply is treated as the data.
                    JToken data = Prop(t, "data") ?? t;
                    if (data.Type == JTokenType.String)
                    {
                        // A string that is not JSON stays a string, and FindValue then returns it
                        // as the value itself.
                        try { data = JToken.Parse((string)data); } catch { }
                    }
                    // The rows may sit under table/data/list/items.
                    JToken rows = data;
                    // The first present of table, data, list or items is used; otherwise the
                    // object itself.
                    if (data.Type == JTokenType.Object)
                        rows = Prop(data, "table") ?? Prop(data, "data")
                            ?? Prop(data, "list") ?? Prop(data, "items") ?? data;

                    string value = FindValue(rows, domain);
                    // A whitespace-only value counts as missing.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        res.Message = "no value for '" + domain + "' in reply";
                        return res;
                    }
                    res.Value = value.Trim();
                    res.Ok = true;
                    return res;
                }
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost message, such as the network error under an
                // HttpRequestException.
                res.Message = ex.GetBaseException().Message;
                LogService.Log("WebSettings[" + domain + "] failed: " + res.Message);
                return res;
            }
        }

        /// <summary>
        /// One entry of a settings list: the websettingsid, its key and the display text.
        /// </summary>
        public class WebSettingItem
        {
            public long Id { get; set; }
            public string Key { get; set; }
            /// <summary>
            /// Text holds the trimmed value, and ToString returns it so list controls show it.
            /// </summary>
            public string Text { get; set; }

            // Lists and dropdowns show the item through ToString.
            public override string ToString() { return Text; }
        }

        public async Task<List<WebSettingItem>> GetItemsAsync(string domain)
        {
            var list = new List<WebSettingItem>();
            try
            {
                string url = BaseUrl + "Websettings/GetWebSettingsValueList";
                string json = JsonConvert.SerializeObject(new { domain });

                using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage resp = await _http.PostAsync(url, content))
                {
                    string body = await resp.Content.ReadAsStringAsync();
                    LogService.Log("WebSettings items[" + domain + "] HTTP " + ((int)resp.StatusCode) + " body=" + Cut(body, 600));
                    // Every failure in this method yields an empty list, the same as a reply with
                    // no rows, so callers cannot tell the two apart.
                    if (!resp.IsSuccessStatusCode) return list;

                    JToken t = JToken.Parse(body);
                    JToken status = Prop(t, "status");
                    // Only "true" passes here, whereas GetAsync also accepts success, ok and 1.
                    if (status != null && status.Type != JTokenType.Null
                        && !status.ToString().Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
                        return list;

                    JToken data = Prop(t, "data") ?? t;
                    if (data.Type == JTokenType.String)
                    {
                        try { data = JToken.Parse((string)data); } catch { }
                    }
                    JToken rows = data;
                    if (data.Type == JTokenType.Object)
                        rows = Prop(data, "table") ?? Prop(data, "data")
                            ?? Prop(data, "list") ?? Prop(data, "items") ?? data;

                    // Rows that are not an array yield no items.
                    if (rows.Type == JTokenType.Array)
                    {
                        foreach (JObject o in rows.Children<JObject>())
                        {
                            string value = ValueOf(o);
                            if (string.IsNullOrWhiteSpace(value)) continue;
                            long id;
                            // A missing or non-numeric websettingsid leaves Id at 0.
                            long.TryParse((Prop(o, "websettingsid")?.ToString() ?? ""), out id);
                            list.Add(new WebSettingItem
                            {
                                Id = id,
                                Key = Prop(o, "key")?.ToString(),
                                Text = value.Trim()
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { LogService.Log("WebSettings items[" + domain + "] failed: " + ex.GetBaseException().Message); }
            return list;
        }

        private static string FindValue(JToken rows, string domain)
        {
            if (rows == null) return null;

            if (rows.Type == JTokenType.Array)
            {
                List<JObject> all = rows.Children<JObject>().ToList();
                // With no row matching the domain, the first row is used; an empty array gives
                // null.
                JObject row = all.FirstOrDefault(o => MatchesDomain(o, domain))
                           ?? all.FirstOrDefault();
                return row == null ? null : ValueOf(row);
            }
            if (rows.Type == JTokenType.Object) return ValueOf((JObject)rows);
            if (rows.Type == JTokenType.String) return (string)rows;
            return null;
        }

        private static bool MatchesDomain(JObject o, string domain)
        {
            foreach (JProperty p in o.Properties())
            {
                string n = p.Name.ToLowerInvariant();
                // Only these property names, compared lowercased, are checked against the domain.
                if (n != "domain" && n != "key" && n != "name" && n != "settingname" && n != "websettingdomain")
                    continue;
                if (string.Equals(p.Value.ToString().Trim(), domain, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string ValueOf(JObject o)
        {
            // The first name present with a non-null value wins; for example, value null and
            // settingvalue "x" give "x".
            string[] names = { "value", "settingvalue", "websettingvalue", "val" };
            foreach (string name in names)
            {
                JProperty p = o.Properties().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (p != null && p.Value.Type != JTokenType.Null) return p.Value.ToString();
            }
            return null;
        }

        private static JToken Prop(JToken t, string name)
        {
            JObject o = t as JObject;
            if (o == null) return null;
            // Returns the first case-insensitive match, and null for non-objects so callers can
            // chain with ??.
            JProperty p = o.Properties().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return p == null ? null : p.Value;
        }

        private static string Cut(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Line breaks become spaces so a logged body stays on one line; text longer than n
            // keeps its first n characters plus "...".
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length <= n ? s : s.Substring(0, n) + "...";
        }
    }
}

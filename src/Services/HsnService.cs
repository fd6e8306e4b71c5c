/*
 * Reads every stock item from Tally and builds a case-insensitive map from item name to its HSN
 * code, base units and GST rate. The query is posted directly to the Tally URL with its own
 * client, and the response is sanitized. A copy of the XML is saved beside the application, and
 * the response is then parsed. When no usable HSN field exists, the code is taken from the parent
 * group name or the item name, and "PENDING" is used as a last resort.
 */
using Welnovel.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace Welnovel.Services
{
    public class HsnService
    {
        private static readonly string TallyUrl = DatabaseConnection.TallyUrl;

        /// <summary>
        /// Fetches the complete StockItem master from Tally and returns a dictionary mapping StockItemName -> StockItemMasterModel.
        /// </summary>
        public static async Task<Dictionary<string, StockItemMasterModel>> GetHsnMasterAsync(string companyName)
        {
            // Keys are case-insensitive, so items named "Bolt" and "BOLT" share one entry and the
            // later one wins.
            var hsnDict = new Dictionary<string, StockItemMasterModel>(StringComparer.OrdinalIgnoreCase);

            string xml = $@"
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>StockItemColl</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        <SVCURRENTCOMPANY>{EscapeXml(companyName)}</SVCURRENTCOMPANY>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""StockItemColl"">
            <TYPE>StockItem</TYPE>
            <NATIVEMETHOD>Name</NATIVEMETHOD>
            <NATIVEMETHOD>BaseUnits</NATIVEMETHOD>
            <NATIVEMETHOD>GSTHSNName</NATIVEMETHOD>
            <NATIVEMETHOD>GSTHSNCode</NATIVEMETHOD>
            <NATIVEMETHOD>HSNCode</NATIVEMETHOD>
            <NATIVEMETHOD>GSTRate</NATIVEMETHOD>
            <NATIVEMETHOD>Parent</NATIVEMETHOD>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";

            // The response is sanitized here because this class's PostToTallyAsync returns Tally's
            // text unchanged.
            string raw = CleanTallyXml(await PostToTallyAsync(xml));
            
            // Save raw XML for offline review
            try
            {
                // Each sync overwrites the same file in the application folder. Write failures are
                // swallowed so a read-only folder cannot stop the sync.
                var dumpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hsn_master_sync.xml");
                File.WriteAllText(dumpPath, raw);
            }
            catch { }

            // A blank response returns an empty map instead of reaching LoadXml.
            if (string.IsNullOrWhiteSpace(raw))
                return hsnDict;

            var doc = new XmlDocument();
            doc.LoadXml(raw);

            // In StockItem export XML, items are STOCKITEM nodes
            var stockItemNodes = doc.SelectNodes("//STOCKITEM");
            if (stockItemNodes != null)
            {
                foreach (XmlNode node in stockItemNodes)
                {
                    // GetDeepInnerText takes the first NAME descendant anywhere under the item,
                    // trimmed; items without a name are skipped.
                    string name = GetDeepInnerText(node, "NAME")?.Trim();
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        // Tally typically stores HSN in GSTHSNNAME or GSTHSNCODE or HSNCODE
                        string hsn = GetDeepInnerText(node, "GSTHSNNAME") ?? GetDeepInnerText(node, "GSTHSNCODE") ?? GetDeepInnerText(node, "HSNCODE");
                        
                        // The fields are tried in order GSTHSNNAME, GSTHSNCODE, HSNCODE, each
                        // blank one giving null. A value containing "Not Found" or "Not
                        // Applicable" is treated as missing.
                        if (string.IsNullOrWhiteSpace(hsn) || hsn.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0 || hsn.IndexOf("Not Applicable", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // try to extract HSN from parent group name
                            string parentName = GetDeepInnerText(node, "PARENT");
                            // Example: parent "Fasteners 7318" yields "7318"; a parent with no 4-,
                            // 6- or 8-digit run yields null, so the item name is tried next.
                            hsn = ExtractHsnFromText(parentName);
                        }

                        // If still not found, try to extract HSN from the StockItem name itself
                        if (string.IsNullOrWhiteSpace(hsn))
                        {
                            hsn = ExtractHsnFromText(name);
                        }

                        // If still empty, mark as 'PENDING'
                        if (string.IsNullOrWhiteSpace(hsn))
                        {
                            // "PENDING" is a literal marker stored as the HSN code, so consumers
                            // can tell unresolved items apart.
                            hsn = "PENDING";
                        }

                        string baseUnits = GetDeepInnerText(node, "BASEUNITS");
                        
                        // A missing or unreadable rate becomes 0.
                        decimal gstRate = ParseDecimal(GetDeepInnerText(node, "GSTRATE"));

                        hsnDict[name] = new StockItemMasterModel
                        {
                            Name = name,
                            HsnCode = hsn.Trim(),
                            BaseUnits = baseUnits,
                            GstRate = gstRate
                        };
                    }
                }
            }

            LogService.Log($"[HSN Sync] Fetched {hsnDict.Count} items from Master.");
            return hsnDict;
        }

        /// <summary>
        /// Returns the first standalone run of exactly 4, 6 or 8 digits. "Item 731815" gives
        /// "731815" because the regex backtracks from 4 to 6 digits, while "12345" or a 7-digit run
        /// gives null.
        /// </summary>
        private static string ExtractHsnFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();

            // Find exactly a valid Indian HSN Code Block (4, 6, or 8 digits)
            var hsnMatch = Regex.Match(text, @"(?<!\d)(\d{4}|\d{6}|\d{8})(?!\d)");
            if (hsnMatch.Success)
            {
                return hsnMatch.Groups[1].Value;
            }
            return null;
        }

        private static async Task<string> PostToTallyAsync(string xml)
        {
            // A new client with a 2-minute timeout is created and disposed on each call.
            // Ampersands are fixed before sending, and a non-success status throws.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
            using (var content = new StringContent(QueueTallyGateway.FixAmpersands(xml), Encoding.UTF8, "text/xml"))
            {
                var response = await client.PostAsync(TallyUrl, content);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        private static string CleanTallyXml(string raw)
        {
            return TallyXml.Sanitize(raw);
        }

        /// <summary>
        /// Searches all descendants, not just direct children, and treats whitespace-only text as
        /// absent (null).
        /// </summary>
        private static string GetDeepInnerText(XmlNode parent, string childName)
        {
            if (parent == null) return null;
            var node = parent.SelectSingleNode(".//" + childName);
            return (node != null && !string.IsNullOrWhiteSpace(node.InnerText)) ? node.InnerText.Trim() : null;
        }

        /// <summary>
        /// Only digits, '.', '-' and '+' are kept, so "18 %" parses as 18 and "1,000" as 1000. Text
        /// with two dots, such as "1.2.3", gives 0.
        /// </summary>
        private static decimal ParseDecimal(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            // remove units like " %" if present
            string clean = new string(s.Where(c => char.IsDigit(c) || c == '.' || c == '-' || c == '+').ToArray());
            return decimal.TryParse(clean, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        }

        /// <summary>
        /// Escapes the company name so characters such as &amp; or &lt; cannot break the request
        /// envelope.
        /// </summary>
        private static string EscapeXml(string value)
        {
            return SecurityElement.Escape(value);
        }
    }
}

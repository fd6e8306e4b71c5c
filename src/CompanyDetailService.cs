/*
 * Gathers a company's master record from the accounting package through its XML export interface
 * and sends it to the linked backend client record. GetCompanyDetails sends three collection
 * requests and merges their leaf tags into one case-insensitive dictionary, where the first value
 * for a tag wins. It then fills gaps from list-field requests, a report request, and the
 * statutory, PAN/CIN and GST services, and Build maps the dictionary to the typed model through
 * FirstOf's alias lists. SyncAsync wraps this and posts the result, while GetAddressLinesAsync and
 * GetInvoiceCompanyInfoAsync reuse the list-field and report requests. Every request passes
 * through SendToTally, which escapes stray ampersands and strips characters XML forbids, and
 * SafeParseXml parses the reply leniently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Welnovel.Models;
using Welnovel.Services;

namespace Welnovel
{
    // ════════════════════════════════════════════════════════════════════════
    //  CompanyDetailService
    //  Reads Tally Prime company-master info (name, address, phone, mobile,
    //  email, PAN …) and pushes it into the client row that Lanbero links to
    //  that Tally company.
    //
    //  ── Why several requests ────────────────────────────────────────────────
    //   Tally has NO single standard report for detailed company info. The
    //   detail is fetched in several requests and the results merged. A
    //   request that fails is just logged.
    // ════════════════════════════════════════════════════════════════════════
    public class CompanyDetailService
    {
        /// <summary>
        /// GetCompanyDetails tries these in order, and its merge keeps the first value seen per
        /// tag, so a tag returned by an earlier list beats the same tag from a later one.
        /// ADDRESS.LIST, for example, appears in both the first and second lists, and list 1's
        /// value wins. The first two are comma lists that BuildCollectionRequest wraps in FETCH.
        /// The third begins with '&lt;' and is inserted as raw TDL.
        /// </summary>
        private static readonly string[] FetchLists =
        {
            "NAME,MAILINGNAME,ADDRESS.LIST,STATENAME,COUNTRYNAME,PINCODE,PHONENUMBER,MOBILENUMBER,EMAIL,WEBSITE,INCOMETAXNUMBER,GSTREGISTRATIONS.LIST,BASECURRENCYSYMBOL,BASECURRENCYNAME",
            "ADDRESS.LIST,MAILINGNAME.LIST,LEDSTATENAME,LEDGERPHONE,LEDGERMOBILE,EMAILCC,ADDRESS,COMPANYADDRESS,MAILINGADDRESS,ADDRESSLIST,PHONENUMBERS,TELEPHONE,TELEPHONENUMBER,MOBILENUMBERS,MOBILE,FAXNUMBER,WEBSITEADDRESS,PANNUMBER,PAN,INCOMETAXNO,GSTIN,GSTREGISTRATIONNUMBER,GSTNUMBER,CIN,CINNUMBER,CURRENCYSYMBOL,BASECURRENCY,FORMALNAME,LEGALNAME,COMPANYNUMBER,STATUTORYDETAILS.LIST",
            // NATIVEMETHOD-only — no FETCH anywhere in the COLLECTION. Works even
            // when Tally rejects every field-level FETCH name as invalid.
            "<NATIVEMETHOD>Name</NATIVEMETHOD><NATIVEMETHOD>Address</NATIVEMETHOD>"
            + "<NATIVEMETHOD>MailingAddress</NATIVEMETHOD>"
            + "<NATIVEMETHOD>PhoneNumber</NATIVEMETHOD><NATIVEMETHOD>MobileNumbers</NATIVEMETHOD>"
            + "<NATIVEMETHOD>Website</NATIVEMETHOD><NATIVEMETHOD>IncomeTaxNumber</NATIVEMETHOD>"
            + "<NATIVEMETHOD>FaxNumber</NATIVEMETHOD><NATIVEMETHOD>CompanyNumber</NATIVEMETHOD>"
        };

        public static bool LogRawResponse = true;

        // When the collection fetches leave the address or the mobile numbers
        // empty, the report fallback reads the company master through a REPORT.
        public static bool UseReportFallback = true;

        /// <summary>
        /// Every exception is caught and logged, so callers never see a failure; the backend update
        /// is the only effect besides logging.
        /// </summary>
        public async Task SyncAsync(int clientMasterId, string tallyCompanyName, FinancialYearModel year)
        {
            try
            {
                // A null result means no source produced anything beyond the echoed NAME.
                TallyCompanyInfo info = await GetCompanyDetails(tallyCompanyName);
                if (info == null || info.All == null || info.All.Count == 0)
                {
                    LogService.Log("Company details: no data returned for " + tallyCompanyName + " (not pushed).");
                    return;
                }

                // Only the typed fields are copied into the backend payload; the raw All
                // dictionary is not sent, and only its count is logged.
                ClientCompanyInfo infoObj = new ClientCompanyInfo
                {
                    name = info.Name,
                    mailingName = info.MailingName,
                    address = info.Address,
                    state = info.State,
                    country = info.Country,
                    pincode = info.Pincode,
                    phone = info.Phone,
                    mobile = info.Mobile,
                    faxNumber = info.FaxNumber,
                    companyNumber = info.CompanyNumber,
                    email = info.Email,
                    website = info.Website,
                    pan = info.Pan,
                    gstin = info.Gstin,
                    cin = info.Cin,
                    currencySymbol = info.CurrencySymbol,
                    formalName = info.FormalName
                };

                var api = new LanberoApiService();
                // A false result from the backend is logged as FAILED rather than thrown.
                bool updated = await api.UpdateClientInfoById(new UpdateClientModel
                {
                    clientmasterid = clientMasterId,
                    infojson = infoObj,
                });

                LogService.Log($"Company details synced for {tallyCompanyName} ({info.All.Count} fields). " +
                               $"Client info update: {(updated ? "OK" : "FAILED")}.");
            }
            catch (Exception ex)
            {
                LogService.Log("Company details sync failed for " + tallyCompanyName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Merge order sets precedence: first the fetch lists, then the address and mobile
        /// list-field fallbacks, the report fallback, the statutory details and GST. Each of these
        /// stages fills only keys that are still missing, and only the PAN/CIN lookup overwrites a
        /// value (CIN). Each stage has its own try/catch, so one failing source leaves the other
        /// sources' values intact. Returns null when nothing beyond NAME was found.
        /// </summary>
        public async Task<TallyCompanyInfo> GetCompanyDetails(string companyName)
        {
            // Keys ignore case, so 'Address.List' and 'ADDRESS.LIST' coming from different
            // responses collapse into one entry.
            var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < FetchLists.Length; i++)
            {
                // Lists are numbered from 1 in the log, so fetch-3 is the NATIVEMETHOD list.
                string label = "fetch-" + (i + 1);
                try
                {
                    string resp = await SendToTally(BuildCollectionRequest(companyName, FetchLists[i]));
                    // An empty response skips this list silently; a response with no usable
                    // COMPANY element is skipped the same way at the PickCompany check.
                    if (string.IsNullOrWhiteSpace(resp)) continue;

                    XDocument doc = SafeParseXml(resp);
                    XElement c = PickCompany(doc, companyName);
                    if (c == null) continue;

                    // Flatten turns the company element into leaf tag → text, with list entries
                    // joined under their .LIST container tag.
                    var parts = Flatten(c);
                    LogService.Log("Company details: " + label + " returned tags: " + string.Join(",", parts.Keys));

                    foreach (var kv in parts)
                    {
                        if (!merged.ContainsKey(kv.Key))
                            merged[kv.Key] = kv.Value;
                    }
                }
                catch (Exception ex)
                {
                    LogService.Log("Company details: " + label + " failed: " + ex.Message);
                    continue;   // one rejected field must never zero out the rest
                }
            }

            // No address from the fetch lists above: retry just the address so
            // it can still be filled in.
            bool noAddress = !merged.Keys.Any(k => k.IndexOf("ADDR", StringComparison.OrdinalIgnoreCase) >= 0);
            // The check is a substring match, so any key containing ADDR, such as MAILINGADDRESS
            // or COMPANYADDRESS, counts as an address already present.
            if (noAddress)
            {
                try
                {
                    var lines = await GetCompanyListFieldAsync(companyName, "Address");
                    if (lines.Count > 0)
                    {
                        // Uses the same key and ', ' separator as Flatten, so AddressOf finds this
                        // value under its first-choice key.
                        merged["ADDRESS.LIST"] = string.Join(", ", lines);
                        LogService.Log($"Company details: address fallback returned {lines.Count} line(s).");
                    }
                }
                catch (Exception ex)
                {
                    LogService.Log("Company details: address fallback failed: " + ex.Message);
                }
            }

            // Same for the mobile numbers.
            bool noMobile = !merged.Keys.Any(k => k.IndexOf("MOBILE", StringComparison.OrdinalIgnoreCase) >= 0);
            if (noMobile)
            {
                try
                {
                    // The result is stored as MOBILENUMBER, the first alias Build reads for
                    // Mobile.
                    var mobiles = await GetCompanyListFieldAsync(companyName, "MobileNumbers");
                    if (mobiles.Count > 0)
                    {
                        // Join the whole list so no number is dropped.
                        merged["MOBILENUMBER"] = string.Join(", ", mobiles);
                        LogService.Log($"Company details: mobile fallback returned {mobiles.Count} line(s).");
                    }
                }
                catch (Exception ex)
                {
                    LogService.Log("Company details: mobile fallback failed: " + ex.Message);
                }
            }

            // Re-check both the same way they were at entry, before deciding
            // whether to pay for the slow report fallback.
            noMobile = !merged.Keys.Any(k => k.IndexOf("MOBILE", StringComparison.OrdinalIgnoreCase) >= 0);
            noAddress = !merged.Keys.Any(k => k.IndexOf("ADDR", StringComparison.OrdinalIgnoreCase) >= 0);

            // Only reach for the report when something is still missing — a
            // report is the slow path.
            if (UseReportFallback && (noAddress || noMobile))
            {
                try
                {
                    // Called without addrLines, so address lines arrive only as the joined
                    // ADDRESS.LIST entry. Although only a missing address or mobile triggers this
                    // call, its PHONENUMBER, WEBSITE, INCOMETAXNUMBER, GSTIN and CIN values can
                    // also fill gaps.
                    var copies = await GetReportExtras(companyName);
                    // Fill ONLY — never overwrite values already merged above.
                    foreach (var kv in copies)
                        if (!merged.ContainsKey(kv.Key))
                            merged[kv.Key] = kv.Value;
                }
                catch (Exception ex)
                {
                    LogService.Log("Company details: report fallback failed: " + ex.Message);
                }
            }

            // PAN / CIN / GSTIN — from statutory details + ledger reports + state-wise GST.
            try
            {
                // A null result skips the block without logging; only an exception is logged.
                CompanyStatutoryModel stat = await TaxInvoiceService.GetCompanyStatutoryAsync(companyName);
                if (stat != null)
                {
                    // Local helper that ignores blank values, never overwrites an existing key and
                    // trims what it stores. A PAN already merged under INCOMETAXNUMBER from a
                    // fetch list therefore beats stat.Pan.
                    void AddIfMissing(string key, string value)
                    {
                        if (!string.IsNullOrWhiteSpace(value) && !merged.ContainsKey(key))
                            merged[key] = value.Trim();
                    }
                    AddIfMissing("GSTIN", stat.Gstin);
                    AddIfMissing("INCOMETAXNUMBER", stat.Pan);
                    AddIfMissing("CIN", stat.Cin);
                    AddIfMissing("TAN", stat.Tan);
                    AddIfMissing("STATECODE", stat.StateCode);
                    AddIfMissing("STATENAME", stat.StateName);
                    AddIfMissing("COUNTRYNAME", stat.CountryName);
                    AddIfMissing("PINCODE", stat.Pincode);
                    // The statutory address list is joined with ', ' like the other address
                    // sources and is used only when ADDRESS.LIST is still absent.
                    if (stat.Address != null && stat.Address.Count > 0)
                        AddIfMissing("ADDRESS.LIST", string.Join(", ", stat.Address));
                }
            }
            catch (Exception ex)
            {
                LogService.Log("Company details: statutory merge failed: " + ex.Message);
            }

            // CIN + PAN — the CIN from this lookup overrides any earlier value;
            // the PAN only fills a gap.
            try
            {
                // Goes through the 30-minute cache that GetInvoiceCompanyInfoAsync also uses, so
                // both paths see the same lookup result within that window.
                var panCin = await GetPanCinCachedAsync(companyName);
                if (panCin != null)
                {
                    // A blank CIN from the lookup leaves any CIN set by an earlier stage in place.
                    if (!string.IsNullOrWhiteSpace(panCin.Cin))
                        merged["CIN"] = panCin.Cin.Trim();
                    if (!string.IsNullOrWhiteSpace(panCin.Pan) && !merged.ContainsKey("INCOMETAXNUMBER"))
                        merged["INCOMETAXNUMBER"] = panCin.Pan.Trim();
                }
            }
            catch (Exception ex)
            {
                LogService.Log("Company details: PAN/CIN lookup failed: " + ex.Message);
            }

            // GST — company-level GST fields. Fields not already set above are
            // added; GSTREGISTRATIONS carries the full list as JSON.
            try
            {
                CompanyGstInfo g = await new CompanyGstService().GetAsync(companyName);
                // GST values are used only when HasData is true; a null service result is skipped
                // without logging.
                if (g != null && g.HasData)
                {
                    foreach (var kv in g.ToFields())
                        if (!merged.ContainsKey(kv.Key))
                            merged[kv.Key] = kv.Value;
                    // The registrations are serialized with Newtonsoft.Json into one string so the
                    // whole list fits the string-to-string dictionary. The value ends up in All,
                    // but Build maps no typed field from it.
                    if (g.Registrations.Count > 0 && !merged.ContainsKey("GSTREGISTRATIONS"))
                        merged["GSTREGISTRATIONS"] = JsonConvert.SerializeObject(g.Registrations);
                }
            }
            catch (Exception ex)
            {
                LogService.Log("Company details: GST lookup failed: " + ex.Message);
            }

            // If every fetch list was rejected and each later source returned nothing, merged
            // holds at most NAME, HasRealData is false and the caller gets null.
            if (!HasRealData(merged))
                return null;

            LogService.Log($"Company details: merged {merged.Count} fields.");
            // merged becomes the result's All dictionary, so every raw tag collected stays
            // available alongside the typed fields.
            return Build(null, merged);
        }

        // ── Lines of a LIST field from a Company object ─────────────────────
        // A company can have several entries, so every line is returned.
        static async Task<List<string>> GetCompanyListFieldAsync(string companyName, string fieldName)
        {
            // The collection ID and name embed fieldName, so each field gets its own collection.
            // The request asks for the field itself, its .List and .List.* so that either reply
            // shape can come back. fieldName is inserted as is; the callers in this class pass
            // only the literals Address and MobileNumbers. The company name is XML-escaped.
            string req =
@"
<ENVELOPE>
    <HEADER>
        <VERSION>1</VERSION>
        <TALLYREQUEST>Export</TALLYREQUEST>
        <TYPE>Collection</TYPE>
        <ID>FCCompanyField_" + fieldName + @"</ID>
    </HEADER>
    <BODY>
        <DESC>
            <STATICVARIABLES>
                <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
                <SVCURRENTCOMPANY>" + System.Security.SecurityElement.Escape(companyName ?? "") + @"</SVCURRENTCOMPANY>
            </STATICVARIABLES>
            <TDL>
                <TDLMESSAGE>
                    <COLLECTION NAME=""FCCompanyField_" + fieldName + @""">
                        <TYPE>Company</TYPE>
                        <NATIVEMETHOD>Name</NATIVEMETHOD>
                        <NATIVEMETHOD>" + fieldName + @"</NATIVEMETHOD>
                        <NATIVEMETHOD>" + fieldName + @".List</NATIVEMETHOD>
                        <NATIVEMETHOD>" + fieldName + @".List.*</NATIVEMETHOD>
                    </COLLECTION>
                </TDLMESSAGE>
            </TDL>
        </DESC>
    </BODY>
</ENVELOPE>";

            // This method has no try/catch, so exceptions from SendToTally or from parsing reach
            // the caller.
            var lines = new List<string>();
            string resp = await SendToTally(req);
            if (string.IsNullOrWhiteSpace(resp))
                return lines;

            XDocument doc = SafeParseXml(resp);

            // Say which company names came back — if PickCompany below picks the
            // wrong entry THIS is the first thing to look at.
            var names = doc.Descendants("DATA").Descendants("COMPANY")
                           .Select(x => x.Attribute("NAME")?.Value ?? x.Element("NAME")?.Value ?? "(no name)")
                           .ToList();
            LogService.Log("Company " + fieldName + ": collection returned company name(s): " + string.Join(" | ", names));

            XElement c = PickCompany(doc, companyName);
            if (c == null)
            {
                LogService.Log("Company " + fieldName + ": PickCompany found no match for '" + companyName + "'.");
                return lines;
            }

            // Each entry is a child element of the <FIELDNAME>.LIST container.
            string listTag = fieldName.ToUpperInvariant() + ".LIST";
            // Example: fieldName 'Address' gives listTag ADDRESS.LIST and singleTag ADDRESS;
            // 'MobileNumbers' gives MOBILENUMBERS.LIST and MOBILENUMBERS.
            string singleTag = fieldName.ToUpperInvariant();

            // Descendants finds the container at any depth and Elements takes its direct children.
            // Blank entries are dropped but duplicates are kept, unlike in Flatten.
            foreach (XElement e in c.Descendants(listTag).Elements())
            {
                string v = e.Value == null ? "" : e.Value.Trim();
                if (v.Length > 0)
                    lines.Add(v);
            }

            // The field may come back as a single string rather than a list.
            if (lines.Count == 0)
            {
                foreach (XElement e in c.Descendants(singleTag))
                {
                    // Elements with children are skipped so that a wrapper sharing the tag name
                    // does not add its concatenated text as a line.
                    if (e.HasElements) continue;
                    string v = e.Value == null ? "" : e.Value.Trim();
                    if (v.Length > 0)
                        lines.Add(v);
                }
            }

            LogService.Log(string.Format("Company {0}: parsed {1} line(s) for '{2}'.", fieldName, lines.Count, companyName));
            return lines;
        }

        // ── Request builders ─────────────────────────────────────────────
        // A plain fetch list is wrapped in <FETCH>; a list that already holds
        // TDL elements is inserted as it is.
        private static string BuildCollectionRequest(string companyName, string fetchList)
        {
            // Example: FetchLists[0] does not start with '<' and becomes
            // <FETCH>NAME,MAILINGNAME,…</FETCH>, while FetchLists[2] starts with '<NATIVEMETHOD>'
            // and is pasted as is. The test is a plain prefix check on the first character.
            string fetch = fetchList.StartsWith("<") ? fetchList : "<FETCH>" + fetchList + "</FETCH>";
            return @"
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>FCCompanyInfo</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        <SVCURRENTCOMPANY>" + System.Security.SecurityElement.Escape(companyName ?? "") + @"</SVCURRENTCOMPANY>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""FCCompanyInfo"">
            <TYPE>Company</TYPE>
            " + fetch + @"
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";
        }

        // ── Report fallback ──────────────────────────────────────────────
        // Reads the company master through a report: one main line per company
        // with name, contact and tax fields, and one exploded line per address line.
        private static string BuildReportRequest(string companyName)
        {
            // The reply has one row of leaf tags FCNAME to FCEMAIL per company plus one FCADDR per
            // address line. FCName is the line's first field, and the readers of this reply treat
            // every leaf after an FCNAME as belonging to that company until the next FCNAME
            // appears.
            return @"
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Data</TYPE>
    <ID>FCCompanyRpt</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        <SVCURRENTCOMPANY>" + System.Security.SecurityElement.Escape(companyName ?? "") + @"</SVCURRENTCOMPANY>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <REPORT NAME=""FCCompanyRpt""><FORMS>FCCompanyForm</FORMS></REPORT>
          <FORM NAME=""FCCompanyForm""><PARTS>FCCompanyPart</PARTS></FORM>
          <PART NAME=""FCCompanyPart"">
            <LINES>FCMainLine</LINES>
            <REPEAT>FCMainLine : FCCompanyColl</REPEAT>
            <SCROLLED>Vertical</SCROLLED>
          </PART>
          <LINE NAME=""FCMainLine"">
            <FIELDS>FCName,FCMobile,FCMobile2,FCPhone,FCWebsite,FCPan,FCGstin,FCGstin2,FCCin,FCCin2,FCEmail</FIELDS>
            <EXPLODE>FCAddrPart</EXPLODE>
          </LINE>
          <PART NAME=""FCAddrPart"">
            <LINES>FCAddrLine</LINES>
            <REPEAT>FCAddrLine : Address</REPEAT>
            <SCROLLED>Vertical</SCROLLED>
          </PART>
          <LINE NAME=""FCAddrLine""><FIELDS>FCAddr</FIELDS></LINE>
          <FIELD NAME=""FCName""><SET>$Name</SET><XMLTAG>FCNAME</XMLTAG></FIELD>
          <FIELD NAME=""FCMobile""><SET>$MobileNumbers</SET><XMLTAG>FCMOBILE</XMLTAG></FIELD>
          <FIELD NAME=""FCMobile2""><SET>$Mobile</SET><XMLTAG>FCMOBILE2</XMLTAG></FIELD>
          <FIELD NAME=""FCPhone""><SET>$PhoneNumber</SET><XMLTAG>FCPHONE</XMLTAG></FIELD>
          <FIELD NAME=""FCWebsite""><SET>$Website</SET><XMLTAG>FCWEBSITE</XMLTAG></FIELD>
          <FIELD NAME=""FCPan""><SET>$IncomeTaxNumber</SET><XMLTAG>FCPAN</XMLTAG></FIELD>
          <FIELD NAME=""FCGstin""><SET>$GSTRegistrationNumber</SET><XMLTAG>FCGSTIN</XMLTAG></FIELD>
          <FIELD NAME=""FCGstin2""><SET>$GSTIN</SET><XMLTAG>FCGSTIN2</XMLTAG></FIELD>
          <FIELD NAME=""FCCin""><SET>$CorporateIdentityNumber</SET><XMLTAG>FCCIN</XMLTAG></FIELD>
          <FIELD NAME=""FCCin2""><SET>$CINNumber</SET><XMLTAG>FCCIN2</XMLTAG></FIELD>
          <FIELD NAME=""FCEmail""><SET>$Email</SET><XMLTAG>FCEMAIL</XMLTAG></FIELD>
          <FIELD NAME=""FCAddr""><SET>$Address</SET><XMLTAG>FCADDR</XMLTAG></FIELD>
          <COLLECTION NAME=""FCCompanyColl""><TYPE>Company</TYPE></COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";
        }

        // returns mobile/phone/website/pan/gstin/cin/address. Mobile uses
        // $MobileNumbers first, then $Mobile.
        // addrLines, when supplied, receives every ADDRESS line (they repeat the
        // same FCADDR tag).
        private async Task<Dictionary<string, string>> GetReportExtras(string companyName, List<string> addrLines = null)
        {
            // Keys use the same names the fetch lists produce (MOBILENUMBER, PHONENUMBER, WEBSITE,
            // INCOMETAXNUMBER, GSTIN, CIN, ADDRESS.LIST), so the values merge straight into
            // GetCompanyDetails' dictionary and reach Build.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string resp = await SendToTally(BuildReportRequest(companyName));
            if (string.IsNullOrWhiteSpace(resp)) return result;

            // match is a running flag: each FCNAME turns it on only when that name equals the
            // requested one, ignoring case and outer whitespace. Example: with rows for A then B
            // and B requested, A's FCMOBILE is skipped and B's is kept.
            string want = (companyName ?? "").Trim();
            bool match = false;
            var allAddr = new List<string>();
            foreach (XElement e in SafeParseXml(resp).Descendants())
            {
                // Only leaf elements carry values; container elements are skipped so their
                // combined text is not read as a field.
                if (e.HasElements) continue;
                string tag = e.Name.LocalName.ToUpperInvariant();
                string val = e.Value?.Trim() ?? "";
                if (tag == "FCNAME") { match = val.Equals(want, StringComparison.OrdinalIgnoreCase); continue; }
                if (!match || val.Length == 0) continue;

                if (tag == "FCADDR") { allAddr.Add(val); continue; }
                // First-wins between FCMOBILE and FCMOBILE2, so the $MobileNumbers value is kept
                // whenever it comes first. Blank values never get here because empty leaves were
                // skipped above.
                if (tag == "FCMOBILE" || tag == "FCMOBILE2") { if (!result.ContainsKey("MOBILENUMBER")) result["MOBILENUMBER"] = val; continue; }
                // Phone, website and PAN use plain assignment, so a later matching leaf with the
                // same tag replaces an earlier one.
                if (tag == "FCPHONE") { result["PHONENUMBER"] = val; continue; }
                if (tag == "FCWEBSITE") { result["WEBSITE"] = val; continue; }
                if (tag == "FCPAN") { result["INCOMETAXNUMBER"] = val; continue; }
                if (tag == "FCGSTIN" || tag == "FCGSTIN2") { if (!result.ContainsKey("GSTIN")) result["GSTIN"] = val; continue; }
                // CIN — FCCin uses $CorporateIdentityNumber, FCCin2 uses $CINNumber.
                if (tag == "FCCIN" || tag == "FCCIN2") { if (!result.ContainsKey("CIN")) result["CIN"] = val; continue; }
            }
            // The caller's list is appended to, not replaced, with lines in document order and
            // duplicates kept. GetAddressLinesAsync passes its empty list in for this reason.
            if (addrLines != null) addrLines.AddRange(allAddr);
            // Example: lines '12 Main Rd' and 'Block B' become ADDRESS.LIST = '12 Main Rd, Block
            // B'.
            if (allAddr.Count > 0) result["ADDRESS.LIST"] = string.Join(", ", allAddr);
            LogService.Log($"Company details: report returned {result.Count} fields: {string.Join(",", result.Keys)}");
            return result;
        }

        // ── Address lines of the company ─────────────────────────────────
        // The list collection first, then the report.
        public async Task<List<string>> GetAddressLinesAsync(string companyName)
        {
            // An exception from this first lookup is not caught here and reaches the caller; only
            // the report step below is guarded.
            List<string> lines = await GetCompanyListFieldAsync(companyName, "Address");
            if (lines.Count > 0) return lines;

            // lines is still the empty list returned above, so GetReportExtras appends the
            // report's FCADDR lines into it and its returned dictionary is discarded. If the
            // report fails, the list stays empty.
            try { await GetReportExtras(companyName, lines); }
            catch (Exception ex) { LogService.Log("Company details: address lines failed: " + ex.Message); }
            return lines;
        }

        // Items the invoice needs that Lanbero's company record does not always
        // carry: company-wise GST/CIN/PAN, email plus the address.
        public class InvoiceCompanyInfo
        {
            /// <summary>
            /// GetInvoiceCompanyInfoAsync stores Gstin, Pan and Cin upper-cased; each field stays
            /// null when no source supplies it.
            /// </summary>
            public string Gstin;
            public string Pan;
            public string Cin;
            public string Email;
            /// <summary>
            /// Starts empty, so callers can read Count without a null check; it may be replaced by
            /// the list-field result.
            /// </summary>
            public List<string> Address = new List<string>();
        }

        // One report call returns GST, PAN, email and the address together.
        public async Task<InvoiceCompanyInfo> GetInvoiceCompanyInfoAsync(string companyName)
        {
            // One try/catch covers the whole method, which always returns this object, possibly
            // only partly filled, and never null.
            var info = new InvoiceCompanyInfo();
            try
            {
                string resp = await SendToTally(BuildReportRequest(companyName));
                if (string.IsNullOrWhiteSpace(resp)) return info;

                string want = (companyName ?? "").Trim();
                bool match = false;
                foreach (XElement e in SafeParseXml(resp).Descendants())
                {
                    if (e.HasElements) continue;
                    string tag = e.Name.LocalName.ToUpperInvariant();
                    string val = e.Value?.Trim() ?? "";
                    // Uses the same running FCNAME match as GetReportExtras.
                    if (tag == "FCNAME") { match = val.Equals(want, StringComparison.OrdinalIgnoreCase); continue; }
                    if (!match || val.Length == 0) continue;

                    if (tag == "FCADDR") { info.Address.Add(val); continue; }
                    // First-wins between FCGSTIN and FCGSTIN2, stored upper-case; CIN on the next
                    // line follows the same rule.
                    if (tag == "FCGSTIN" || tag == "FCGSTIN2") { if (info.Gstin == null) info.Gstin = val.ToUpperInvariant(); continue; }
                    if (tag == "FCCIN" || tag == "FCCIN2") { if (info.Cin == null) info.Cin = val.ToUpperInvariant(); continue; }
                    // Email keeps its case, while PAN is upper-cased. Because of the else-if, a
                    // second FCEMAIL arriving after Email is set falls through to the PAN test,
                    // fails on the tag and is ignored.
                    if (tag == "FCEMAIL" && info.Email == null) info.Email = val;
                    else if (tag == "FCPAN" && info.Pan == null) info.Pan = val.ToUpperInvariant();
                }

                // Address fallback through the list collection the app already
                // uses elsewhere (PickCompany matches by company name).
                if (info.Address.Count == 0)
                {
                    // The Address list is replaced only when the list-field request returned
                    // lines; an exception is logged and the report values are kept.
                    try
                    {
                        List<string> lines = await GetCompanyListFieldAsync(companyName, "Address");
                        if (lines.Count > 0) info.Address = lines;
                    }
                    catch (Exception ex)
                    {
                        LogService.Log("Company details: invoice address fallback failed: " + ex.Message);
                    }
                }

                // No company-wise CIN/PAN came back: use the PAN/CIN lookup.
                if (string.IsNullOrWhiteSpace(info.Cin) || string.IsNullOrWhiteSpace(info.Pan))
                {
                    // Only a blank CIN or PAN is filled, trimmed and upper-cased, so unlike
                    // GetCompanyDetails this path does not override a CIN taken from the report.
                    // Exceptions here reach the outer catch, and info is still returned.
                    PanCinInfo panCin = await GetPanCinCachedAsync(companyName);
                    if (panCin != null)
                    {
                        if (string.IsNullOrWhiteSpace(info.Cin) && !string.IsNullOrWhiteSpace(panCin.Cin))
                            info.Cin = panCin.Cin.Trim().ToUpperInvariant();
                        if (string.IsNullOrWhiteSpace(info.Pan) && !string.IsNullOrWhiteSpace(panCin.Pan))
                            info.Pan = panCin.Pan.Trim().ToUpperInvariant();
                    }
                }

                LogService.Log($"Company details: invoice info addr={info.Address.Count} gstin={info.Gstin} cin={info.Cin} pan={info.Pan}");
            }
            catch (Exception ex)
            {
                LogService.Log("Company details: invoice info failed: " + ex.Message);
            }
            return info;
        }

        // GST/CIN/PAN probes both need PAN/CIN; caching the result for 30
        // minutes per company keeps them in step and avoids duplicate round-trips.
        private static readonly Dictionary<string, KeyValuePair<DateTime, PanCinInfo>> PanCinCache =
            new Dictionary<string, KeyValuePair<DateTime, PanCinInfo>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The cache key is the trimmed name, compared ignoring case, so ' Foo ' and 'foo' share
        /// one entry. Example: an entry stored 10 minutes ago is returned, while one stored 31
        /// minutes ago triggers a new lookup that replaces it. A null lookup result is not cached,
        /// so the next call asks again.
        /// </summary>
        private static async Task<PanCinInfo> GetPanCinCachedAsync(string companyName)
        {
            string key = (companyName ?? "").Trim();
            // The lock is released before the lookup's await, because C# does not allow await
            // inside a lock block.
            lock (PanCinCache)
            {
                if (PanCinCache.TryGetValue(key, out var hit) &&
                    DateTime.Now - hit.Key < TimeSpan.FromMinutes(30))
                    return hit.Value;
            }
            PanCinInfo panCin = await new CompanyPanCinService().GetAsync(companyName);
            if (panCin != null)
                lock (PanCinCache) PanCinCache[key] = new KeyValuePair<DateTime, PanCinInfo>(DateTime.Now, panCin);
            return panCin;
        }

        private static XElement PickCompany(XDocument doc, string name)
        {
            // Any COMPANY element that holds DATA — with or without a NAME
            // attribute.
            List<XElement> cands = doc.Descendants("DATA").Descendants("COMPANY")
                .Where(x => x.HasElements || x.Attribute("NAME") != null)
                .ToList();
            // A reply with no usable COMPANY element gives null, which callers treat as no data
            // from that request.
            if (cands.Count == 0)
                return null;

            // A candidate matches when either its NAME attribute or its NAME child equals the
            // requested name, both trimmed and compared ignoring case; the first match in document
            // order wins.
            XElement c = cands.FirstOrDefault(x =>
                string.Equals(x.Attribute("NAME")?.Value?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.Element("NAME")?.Value?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase));

            // With no name match, the candidate with the most descendants is taken. Example:
            // elements with 3 and 12 descendants give the 12 one. OrderByDescending is stable, so
            // on a tie the earlier element wins.
            return c ?? cands.OrderByDescending(x => x.Descendants().Count()).First();
        }

        // Flatten the company element into TAGNAME → value, including the list
        // containers ADDRESS.LIST / MAILINGNAME.LIST which carry multiple entries.
        private static Dictionary<string, string> Flatten(XElement c)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The NAME attribute is stored first. A NAME child with a different value is then
            // appended as a second comma-joined entry, while one with the same value leaves it
            // unchanged.
            string nm = c.Attribute("NAME")?.Value?.Trim();
            if (!string.IsNullOrEmpty(nm)) d["NAME"] = nm;

            foreach (XElement el in c.Descendants())
            {
                if (el.HasElements) continue;
                string val = el.Value?.Trim();
                if (string.IsNullOrEmpty(val)) continue;

                string tag = el.Name.LocalName;
                // An entry <ADDRESS> inside <ADDRESS.LIST> is stored under the
                // list container's tag.
                string parent = el.Parent?.Name.LocalName ?? "";
                // The rename needs an exact pairing: ADDRESS under ADDRESS.LIST maps to
                // ADDRESS.LIST, but a leaf with any other name under ADDRESS.LIST keeps its own
                // tag.
                if (parent.EndsWith(".LIST", StringComparison.OrdinalIgnoreCase) &&
                    parent.Equals(tag + ".LIST", StringComparison.OrdinalIgnoreCase))
                    tag = parent;

                // Repeated tags accumulate into one ', '-joined string, and exact repeats of a
                // stored piece are skipped. Example: ADDRESS entries '12 Main Rd', 'Block B', '12
                // Main Rd' give '12 Main Rd, Block B'.
                if (!d.ContainsKey(tag)) d[tag] = val;
                else if (!d[tag].Split(new[] { ", " }, StringSplitOptions.None).Contains(val))
                    d[tag] += ", " + val;
            }
            return d;
        }

        /// <summary>
        /// Example: a dictionary holding only NAME gives false; NAME plus PINCODE gives true; an
        /// empty dictionary gives false.
        /// </summary>
        private static bool HasRealData(Dictionary<string, string> d)
        {
            // A response that is nothing but the echoed name means every
            // requested field was rejected — don't upload it as "data".
            return d.Keys.Any(k => !k.Equals("NAME", StringComparison.OrdinalIgnoreCase));
        }

        private static TallyCompanyInfo Build(XElement c, Dictionary<string, string> d)
        {
            // Each typed field takes the first non-empty value among its aliases through FirstOf;
            // Phone, for example, tries PHONENUMBER, then LEDGERPHONE, TELEPHONENUMBER and PHONE. A
            // field with no match becomes an empty string, never null.
            return new TallyCompanyInfo
            {
                Name          = FirstOf(d, "NAME"),
                MailingName   = MailingNameOf(d),
                Address       = AddressOf(d),
                State         = FirstOf(d, "STATENAME", "LEDSTATENAME", "STATE"),
                Country       = FirstOf(d, "COUNTRYNAME", "COUNTRY"),
                Pincode       = FirstOf(d, "PINCODE", "PIN"),
                Phone         = FirstOf(d, "PHONENUMBER", "LEDGERPHONE", "TELEPHONENUMBER", "PHONE"),
                Mobile        = FirstOf(d, "MOBILENUMBER", "LEDGERMOBILE", "MOBILENUMBERS", "MOBILENUMBERS.LIST", "MOBILE"),
                FaxNumber     = FirstOf(d, "FAXNUMBER", "FAX"),
                CompanyNumber = FirstOf(d, "COMPANYNUMBER"),
                Email         = FirstOf(d, "EMAIL", "EMAILID"),
                Website       = FirstOf(d, "WEBSITE"),
                Pan           = FirstOf(d, "INCOMETAXNUMBER", "PAN"),
                Gstin         = FirstOf(d, "GSTIN", "GSTREGISTRATIONNUMBER", "GSTREGNUMBER"),
                Cin           = FirstOf(d, "CIN", "CORPORATEIDENTITYNO", "CINNUMBER"),
                CurrencySymbol= FirstOf(d, "BASECURRENCYSYMBOL", "CURRENCYSYMBOL"),
                FormalName    = FirstOf(d, "BASECURRENCYNAME", "FORMALNAME", "MAILINGNAME"),
                All           = d
            };
        }

        private static string AddressOf(Dictionary<string, string> d)
        {
            // ADDRESS.LIST comes first because Flatten, the list-field fallback, the report and
            // the statutory merge all store address lines there.
            string multi = FirstOf(d, "ADDRESS.LIST", "ADDRESS", "MAILINGADDRESS", "COMPANYADDRESS", "ADDRESSLIST");
            if (!string.IsNullOrEmpty(multi)) return multi;
            // Last resort: joins every non-blank value whose key contains ADDR, in the
            // dictionary's enumeration order. If there is no such key, the result is an empty
            // string.
            return string.Join(", ", d.Where(kv => kv.Key.IndexOf("ADDR", StringComparison.OrdinalIgnoreCase) >= 0)
                                      .Select(kv => kv.Value).Where(v => !string.IsNullOrWhiteSpace(v)));
        }

        private static string MailingNameOf(Dictionary<string, string> d)
        {
            // MAILINGNAME.LIST holds the mailing-name entries joined by Flatten. The plain NAME is
            // used only when none of these aliases has a value.
            string m = FirstOf(d, "MAILINGNAME.LIST", "LEGALNAME", "LEDGERMAILINGNAME", "COMPANYMAILINGNAME");
            if (!string.IsNullOrEmpty(m)) return m;
            // A trailing "(from 1-Apr-26)" suffix on the name is metadata, not
            // the company name — don't store it.
            string n = FirstOf(d, "NAME");
            // The pattern removes an optional dash and a final parenthesised '(from …)' group at
            // the very end of the name. Example: 'Shop One - (from year start)' becomes 'Shop
            // One', while a name with the bracket elsewhere is left as is. A missing NAME yields
            // an empty string because FirstOf never returns null.
            return Regex
                .Replace(n, @"\s*-?\s*\(from [^)]*\)\s*$", "", RegexOptions.IgnoreCase)
                .Trim();
        }

        private static string DataPart(string resp)
        {
            if (resp == null) return "<null>";
            int i = resp.IndexOf("<DATA>", StringComparison.OrdinalIgnoreCase);
            string s = i >= 0 ? resp.Substring(i) : resp;
            return s.Length > 4000 ? s.Substring(0, 4000) + "...[cut]" : s;
        }

        /// <summary>
        /// Example: PHONENUMBER = '' and LEDGERPHONE = '123' gives '123'. The order of the aliases
        /// therefore decides precedence in Build.
        /// </summary>
        private static string FirstOf(Dictionary<string, string> d, params string[] tags)
        {
            foreach (string t in tags)
                if (d.TryGetValue(t, out string v) && !string.IsNullOrEmpty(v)) return v;
            return "";
        }

        /// <summary>
        /// Every request in this class goes through here. HTTP and timeout failures are rethrown as
        /// a plain Exception with a readable message that the callers' catch blocks log; other
        /// exceptions pass through unchanged.
        /// </summary>
        private static async Task<string> SendToTally(string xmlRequest)
        {
            try
            {
                // The company name was already escaped with SecurityElement.Escape, and the
                // lookahead leaves the resulting &amp; alone, so nothing is escaped twice.
                xmlRequest = FixAmpersands(xmlRequest);
                string raw = await QueueTallyGateway.PostAsync(xmlRequest);
                // Cleaned before returning so SafeParseXml never sees characters that XML 1.0
                // forbids.
                return RemoveInvalidXmlChars(raw);
            }
            catch (HttpRequestException)
            {
                throw new Exception("Ensure Tally is open and the company is loaded.");
            }
            catch (TaskCanceledException ex)
            {
                throw new Exception("Request to Tally timed out. Details: " + ex.Message);
            }
        }

        private static string FixAmpersands(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return xml;
            // Any & that does not begin one of the five XML named entities or a numeric reference
            // is escaped. Example: 'R & D' becomes 'R &amp; D'; '&amp;', '&#38;' and '&#x26;' stay
            // as they are; '&nbsp;' is escaped because nbsp is not in the list.
            return Regex.Replace(
                xml,
                @"&(?!(?:amp|lt|gt|quot|apos|#\d+|#x[0-9a-fA-F]+);)",
                "&amp;"
            );
        }

        /// <summary>
        /// Keeps only characters XML 1.0 allows: tab, LF, CR, U+0020–U+D7FF, U+E000–U+FFFD and
        /// correctly paired surrogates. Example: a U+0001 control between A and B is dropped,
        /// leaving AB.
        /// </summary>
        private static string RemoveInvalidXmlChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            var result = new StringBuilder(text.Length);

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];

                // A high surrogate is kept only together with the low surrogate right after it:
                // both are appended and the index skips the pair. A lone half of a pair is
                // dropped.
                if (char.IsHighSurrogate(ch))
                {
                    if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    {
                        result.Append(ch);
                        result.Append(text[i + 1]);
                        i++;
                    }
                    continue;
                }

                if (char.IsLowSurrogate(ch))
                    continue;

                if (ch == '\t' || ch == '\n' || ch == '\r' ||
                    (ch >= 0x20 && ch <= 0xD7FF) ||
                    (ch >= 0xE000 && ch <= 0xFFFD))
                {
                    result.Append(ch);
                }
            }

            return result.ToString();
        }

        private static XDocument SafeParseXml(string xml)
        {
            // CheckCharacters = false lets character references to forbidden characters, which
            // stay plain text through RemoveInvalidXmlChars, load instead of throwing.
            // IgnoreWhitespace drops text nodes that hold only whitespace.
            var settings = new XmlReaderSettings
            {
                CheckCharacters = false,
                IgnoreWhitespace = true,
            };

            using (var stringReader = new StringReader(xml))
            using (var reader = XmlReader.Create(stringReader, settings))
            {
                return XDocument.Load(reader);
            }
        }
    }
}

/*
 * Collects a company's GST registration details from Tally in up to three requests: a Company
 * collection that fetches many GST-related tags, then voucher collections for the last 90 days and
 * for the financial year to date. The voucher requests run only when no GSTIN has been found.
 * ScanCompany fills the shared CompanyGstInfo's raw All map, its GSTIN and its Registrations list.
 * Derive then reads those to set registration type, state, applicable-from and the two tri-state
 * flags, and ScanVouchers fills only the gaps left after that. A failed request is logged and
 * swallowed, so callers get a possibly empty info instead of an exception from the requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Welnovel.Services;

namespace Welnovel
{
    /// <summary>
    /// Everything the GST tab needs about a company's GSTIN registration:
    /// GSTIN, registration type, state, e-way bill / e-invoice
    /// applicability — plus every GST-related value Tally returns.
    /// </summary>
    public class CompanyGstInfo
    {
        /// <summary>The company's GSTIN in its normalized, upper-cased form (blank when Tally returns none).</summary>
        public string Gstin { get; set; }
        /// <summary>Where the GSTIN came from inside the response — a company tag, or a voucher field.</summary>
        public string GstinSource { get; set; }
        /// <summary>
        /// Derive sets this from the first key ending in REGISTRATIONTYPE, else from the first
        /// registration record; a voucher's CMPGSTREGISTRATIONTYPE fills it only if it is still
        /// empty after that.
        /// </summary>
        public string RegistrationType { get; set; }
        /// <summary>
        /// Derive takes the first PLACEOFSUPPLY, GSTSTATENAME or GSTSTATE key its loop reaches,
        /// else the first registration record's PLACEOFSUPPLY; a voucher's CMPGSTSTATE fills it
        /// only if it is still empty.
        /// </summary>
        public string StateName { get; set; }
        /// <summary>
        /// Only keys that start with GST and end in APPLICABLEFROM count here.
        /// EWAYBILLAPPLICABLEFROM therefore never fills it, but a list-prefixed key such as
        /// GSTREGISTRATIONS.LIST/APPLICABLEFROM does.
        /// </summary>
        public string ApplicableFrom { get; set; }
        /// <summary>Tri-state: null = Tally returned nothing for it (not reported, not necessarily "No").</summary>
        public bool? EWayBillApplicable { get; set; }
        /// <summary>Tri-state: null = Tally returned nothing for it (not reported, not necessarily "No").</summary>
        public bool? EInvoiceApplicable { get; set; }

        /// <summary>True when the response produced anything at all GST-related.</summary>
        public bool HasData =>
            !string.IsNullOrEmpty(Gstin) || All.Count > 0 || Registrations.Count > 0;

        /// <summary>
        /// Flattens to the view-row keys the viewer reads. Only keys with an
        /// actual value are included.
        /// </summary>
        public Dictionary<string, string> ToFields()
        {
            // Keys are case-insensitive, so lookups by tag name in any case succeed. A null flag
            // leaves its key out entirely rather than being written as No.
            var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(Gstin)) f["GSTIN"] = Gstin;
            if (!string.IsNullOrEmpty(RegistrationType)) f["GSTREGISTRATIONTYPE"] = RegistrationType;
            if (!string.IsNullOrEmpty(StateName)) f["GSTSTATENAME"] = StateName;
            if (!string.IsNullOrEmpty(ApplicableFrom)) f["GSTAPPLICABLEFROM"] = ApplicableFrom;
            if (EWayBillApplicable.HasValue)
                f["EWAYBILLAPPLICABLE"] = EWayBillApplicable.Value ? "Yes" : "No";
            if (EInvoiceApplicable.HasValue)
                f["EINVOICEAPPLICABLE"] = EInvoiceApplicable.Value ? "Yes" : "No";
            return f;
        }

        /// <summary>Every GST-named scalar the collection returned, verbatim, name → value.</summary>
        public Dictionary<string, string> All { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The company's GST registration records (GSTREGISTRATION*.LIST),
        /// one name → value dictionary per record.
        /// </summary>
        public List<Dictionary<string, string>> Registrations { get; set; } =
            new List<Dictionary<string, string>>();
    }

    public class CompanyGstService
    {
        /// <summary>
        /// Matches the 15-character GSTIN shape: two digits, five letters, four digits, a letter, a
        /// digit 1-9 or a letter, a literal Z, then a digit or letter. Word boundaries reject the
        /// shape when it sits inside a longer run of letters or digits. The pattern is
        /// case-sensitive, so callers upper-case values before matching. For example,
        /// 27ABCDE1234F1Z5 matches, but the same text followed by another letter does not.
        /// </summary>
        private static readonly Regex GstinRx = new Regex(
            @"\b\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]\b",
            RegexOptions.Compiled);

        /// <summary>
        /// Company fields requested from Tally. Fields a build doesn't know
        /// simply produce no XML nodes.
        /// </summary>
        private static readonly string[] ScalarTags =
        {
            "GSTREGISTRATIONNUMBER", "GSTIN", "GSTNUMBER", "GSTREGNUMBER",
            "GSTREGISTRATIONTYPE", "GSTREGTYPE", "GSTSTATE", "GSTSTATENAME",
            "PLACEOFSUPPLY", "GSTAPPLICABLEFROM", "GSTAPPLICABLE",
            "ISGSTAPPLICABLE", "ISEWAYBILLAPPLICABLE", "EWAYBILLAPPLICABLE",
            "EWAYBILLAPPLICABLEFROM", "ISEINVOICEAPPLICABLE", "EINVOICEAPPLICABLE",
            "EINVOICEAPPLICABLEFROM", "ISEINVOICEENABLED",
            "EWAYBILLAPPLICABLEINTRASTATE", "ISEWAYBILLINTRASTATEAPPLICABLE",
            "EWAYBILLINTRASTATE", "ISEWAYBILLENABLED", "EWAYBILLENABLED",
            "ISEINVOICINGAPPLICABLE", "EINVOICINGAPPLICABLE",
            "GSTREGISTRATIONS.LIST", "GSTREGISTRATIONSHISTORY.LIST",
            "EWAYBILLDETAILS.LIST", "EINVOICEDETAILS.LIST"
        };

        /// <summary>
        /// The voucher fallback runs only when the master response gave no GSTIN. Derive runs
        /// before it, so a voucher's type and state can only fill what the master data left empty,
        /// and the two flags never come from vouchers.
        /// </summary>
        public async Task<CompanyGstInfo> GetAsync(string companyName)
        {
            var info = new CompanyGstInfo();
            try
            {
                // ScalarTags is joined with commas into a single FETCH element. Tags that Tally
                // does not know simply contribute nothing.
                ScanCompany(await Post(BuildCollectionRequest(companyName, "<FETCH>"
                    + string.Join(",", ScalarTags) + "</FETCH>")), companyName, info);
            }
            catch (Exception ex) { LogService.Log("Company GST (master) failed: " + ex.Message); }
            // Derive runs even when the master request failed. On an empty info it leaves every
            // field unset and sets both flags to null.
            Derive(info);

            // Fallback: vouchers carry the company's GSTIN inline.
            if (string.IsNullOrEmpty(info.Gstin))
            {
                try
                {
                    ScanVouchers(await Post(BuildVoucherRequest(companyName,
                        DateTime.Today.AddDays(-90), DateTime.Today)), info);
                    // Widens the window to the financial year, which starts on April 1. In April
                    // or any later month it starts April 1 of this year; in January to March it
                    // starts April 1 of last year. If the 90-day scan stored a value that is not
                    // GSTIN-shaped, Gstin is no longer empty, so this wider scan is skipped.
                    if (string.IsNullOrEmpty(info.Gstin))
                    {
                        var t = DateTime.Today;
                        var fyStart = new DateTime(t.Month >= 4 ? t.Year : t.Year - 1, 4, 1);
                        ScanVouchers(await Post(BuildVoucherRequest(companyName, fyStart, t)), info);
                    }
                }
                catch (Exception ex) { LogService.Log("Company GST (voucher fallback) failed: " + ex.Message); }
            }

            // Only e-way and e-invoice keys from All are listed, at most 40 of them, and missing
            // values print as a dash.
            LogService.Log("Company GST for " + companyName + ": gstin=" + (info.Gstin ?? "-")
                + " (" + (info.GstinSource ?? "-") + ") type=" + (info.RegistrationType ?? "-")
                + " eway=" + Flag(info.EWayBillApplicable) + " einvoice=" + Flag(info.EInvoiceApplicable)
                + " registrations=" + info.Registrations.Count
                + " tags=[" + string.Join(",", info.All
                    .Where(kv => kv.Key.ToUpperInvariant().Contains("EWAY")
                              || kv.Key.ToUpperInvariant().Contains("EINV"))
                    .Select(kv => kv.Key + "=" + kv.Value).Take(40)) + "]");
            return info;
        }

        // ------------------------------------------------------------------
        // Company master response
        // ------------------------------------------------------------------
        private static void ScanCompany(string xml, string companyName, CompanyGstInfo info)
        {
            // An empty response, or XML that still fails to parse, leaves info untouched.
            if (string.IsNullOrWhiteSpace(xml)) return;
            XDocument doc;
            try { doc = SafeParse(xml); }
            catch { return; }

            XElement co = null;
            string want = (companyName ?? "").Trim(), wantN = Norm(want);
            // The name is read from a NAME attribute, else from a NAME child. An exact
            // case-insensitive match wins at once. Otherwise the first block whose name matches
            // after Norm (letters and digits only, lower-cased) is kept, so a name that differs
            // only in spaces, punctuation or case still matches.
            foreach (var c in doc.Descendants("COMPANY"))
            {
                var nm = ((string)c.Attribute("NAME") ?? (string)c.Element("NAME") ?? "").Trim();
                if (string.Equals(nm, want, StringComparison.OrdinalIgnoreCase)) { co = c; break; }
                if (co == null && Norm(nm) == wantN) co = c;
            }
            if (co == null) return; // no usable response → caller falls back

            // Every scalar descendant is recorded by its *local* tag, with
            // its parent prefixed when the parent is itself a .LIST.
            foreach (var el in co.Descendants())
            {
                if (el.HasElements) continue;
                var val = (el.Value ?? "").Trim();
                if (val.Length == 0) continue;
                var key = el.Name.LocalName.ToUpperInvariant();
                var parentKey = el.Parent != null ? el.Parent.Name.LocalName.ToUpperInvariant() : "";
                // A leaf under a .LIST parent is keyed PARENT/TAG, for example
                // GSTREGISTRATIONS.LIST/GSTREGISTRATIONTYPE, so same-named tags in different lists
                // stay apart in All. Any other leaf uses its bare tag, so a later leaf with the
                // same bare tag is dropped as a repeat.
                var full = parentKey.EndsWith(".LIST", StringComparison.Ordinal) && parentKey != "COMPANY"
                    ? parentKey + "/" + key : key;

                // GSTIN — first GSTIN-shaped value in a GST-related tag.
                if (string.IsNullOrEmpty(info.Gstin))
                {
                    // The match runs on the upper-cased value and stores only the matched 15
                    // characters. It counts only when the key passes IsGstContext, so a
                    // GSTIN-shaped value under a key without GST, EWAY, EINV, REGISTRATION or
                    // PLACEOFSUPPLY is ignored. Once Gstin is set, later values are not checked.
                    var m = GstinRx.Match(val.ToUpperInvariant());
                    if (m.Success && IsGstContext(full))
                    {
                        info.Gstin = m.Value;
                        info.GstinSource = full;
                    }
                }

                // First occurrence wins.
                if (IsGstContext(full) && !info.All.ContainsKey(full))
                    info.All[full] = val;
            }

            // GSTREGISTRATION*.LIST — one dictionary per registration record.
            foreach (var list in co.Descendants()
                .Where(x => x.HasElements
                         && x.Name.LocalName.ToUpperInvariant().Contains("GSTREGISTRATION")
                         && x.Name.LocalName.EndsWith(".LIST", StringComparison.OrdinalIgnoreCase)))
            {
                // Each matching list becomes one record built from all of its leaf descendants,
                // keyed by bare local name, keeping the first value per name. A list nested inside
                // another matching list is flattened into the outer record and also yields a
                // record of its own.
                var rec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var child in list.Descendants().Where(x => !x.HasElements))
                {
                    var v = (child.Value ?? "").Trim();
                    if (v.Length > 0 && !rec.ContainsKey(child.Name.LocalName))
                        rec[child.Name.LocalName] = v;
                }
                // Records with no values are skipped, and a record equal in every key and value to
                // one already stored is not added twice.
                if (rec.Count > 0 && !info.Registrations.Any(r => SameRec(r, rec)))
                    info.Registrations.Add(rec);
            }
        }

        // ------------------------------------------------------------------
        // Voucher fallback
        // ------------------------------------------------------------------
        private static void ScanVouchers(string xml, CompanyGstInfo info)
        {
            if (string.IsNullOrWhiteSpace(xml)) return;
            XDocument doc;
            try { doc = SafeParse(xml); }
            catch { return; }

            // loose keeps the first non-empty CMPGSTIN that fails the GSTIN pattern. It is used
            // only if no voucher in this response carries a valid one.
            string loose = null;
            foreach (var v in doc.Descendants("VOUCHER"))
            {
                var g = ((string)v.Element("CMPGSTIN") ?? "").Trim().ToUpperInvariant();
                if (GstinRx.IsMatch(g)) // only a *valid* GSTIN is authoritative
                {
                    // The first voucher with a valid GSTIN ends the scan. Type and state are
                    // copied from that same voucher, and only where they are still empty.
                    info.Gstin = g;
                    info.GstinSource = "voucher CMPGSTIN";
                    var t = ((string)v.Element("CMPGSTREGISTRATIONTYPE") ?? "").Trim();
                    var s = ((string)v.Element("CMPGSTSTATE") ?? "").Trim();
                    if (t.Length > 0 && string.IsNullOrEmpty(info.RegistrationType)) info.RegistrationType = t;
                    if (s.Length > 0 && string.IsNullOrEmpty(info.StateName)) info.StateName = s;
                    return;
                }
                if (loose == null && g.Length > 0) loose = g;
            }
            if (string.IsNullOrEmpty(info.Gstin) && loose != null)
            {
                // GstinSource records that this value did not pass the pattern, so it can be told
                // apart from a validated GSTIN.
                info.Gstin = loose;
                info.GstinSource = "voucher CMPGSTIN (not a valid 15-char GSTIN)";
            }
        }

        // ------------------------------------------------------------------
        // Derivation — pull the tab's fields out of everything returned
        // ------------------------------------------------------------------
        private static void Derive(CompanyGstInfo info)
        {
            // Walks All in enumeration order and takes the first matching key for each field,
            // never replacing a field that is already set.
            foreach (var kv in info.All)
            {
                var k = kv.Key.ToUpperInvariant();
                if (string.IsNullOrEmpty(info.RegistrationType) && k.EndsWith("REGISTRATIONTYPE", StringComparison.Ordinal))
                    info.RegistrationType = kv.Value;
                if (string.IsNullOrEmpty(info.StateName))
                {
                    if (k.EndsWith("PLACEOFSUPPLY", StringComparison.Ordinal) || k.EndsWith("GSTSTATENAME", StringComparison.Ordinal)
                        || k.EndsWith("GSTSTATE", StringComparison.Ordinal))
                        info.StateName = kv.Value;
                }
                if (string.IsNullOrEmpty(info.ApplicableFrom) && k.StartsWith("GST", StringComparison.Ordinal)
                    && k.EndsWith("APPLICABLEFROM", StringComparison.Ordinal))
                    info.ApplicableFrom = kv.Value;
            }

            // The first registration record carries the same concepts.
            var reg = info.Registrations.FirstOrDefault();
            // Record keys are bare local names, so lookups use GSTREGISTRATIONTYPE, PLACEOFSUPPLY
            // and APPLICABLEFROM with no list prefix. Only the first stored record is consulted.
            if (reg != null)
            {
                if (string.IsNullOrEmpty(info.RegistrationType)
                    && reg.TryGetValue("GSTREGISTRATIONTYPE", out var t)) info.RegistrationType = t;
                if (string.IsNullOrEmpty(info.StateName)
                    && reg.TryGetValue("PLACEOFSUPPLY", out var s)) info.StateName = s;
                if (string.IsNullOrEmpty(info.ApplicableFrom)
                    && reg.TryGetValue("APPLICABLEFROM", out var a)) info.ApplicableFrom = a;
            }

            // Both flags are always recomputed from All and overwrite any earlier value.
            info.EWayBillApplicable = FlagFrom(info, "EWAY");
            info.EInvoiceApplicable = FlagFrom(info, "EINV");
        }

        /// <summary>
        /// Tri-state over every GST-named value: "Yes"/"No" map straight
        /// across, while a non-empty applicable-from value counts as Yes.
        /// Returns null when Tally didn't return anything for that feature.
        /// </summary>
        private static bool? FlagFrom(CompanyGstInfo info, string word)
        {
            bool? sawSomething = null; // tri-state: null = never saw this feature at all
            foreach (var kv in info.All)
            {
                var k = kv.Key.ToUpperInvariant();
                // Keys naming UAE, PRINT, INCL, THRESHOLD or SEND never vote, and for EINV neither
                // does any key that also contains EWAY. The check is a substring test on the
                // upper-cased key, so list-prefixed keys are filtered the same way.
                if (!k.Contains(word) || k.Contains("UAE") || k.Contains("PRINT")
                    || k.Contains("INCL") || k.Contains("THRESHOLD") || k.Contains("SEND"))
                    continue;
                if (word == "EINV" && k.Contains("EWAY")) continue; // don't let e-way tags leak in
                var val = kv.Value.Trim();
                // The first Yes or No the loop reaches decides at once and overrides any
                // applicable-from already seen. For example, EWAYBILLAPPLICABLEFROM holding a date
                // followed by ISEWAYBILLAPPLICABLE = No gives false. Values that are neither Yes
                // nor No are ignored unless their key contains APPLICABLEFROM.
                if (val.Equals("Yes", StringComparison.OrdinalIgnoreCase)) return true;
                if (val.Equals("No", StringComparison.OrdinalIgnoreCase)) return false;
                if (k.Contains("APPLICABLEFROM") && val.Length > 0) sawSomething = true;
            }
            return sawSomething;
        }

        // ------------------------------------------------------------------
        // Requests
        // ------------------------------------------------------------------
        private static string BuildCollectionRequest(string companyName, string methods)
        {
            // Builds a Tally Export Collection envelope over the Company type. The company name is
            // XML-escaped, but methods is inserted verbatim into the COLLECTION element, so the
            // caller must pass well-formed markup.
            return @"
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>FCCompanyGstColl</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        <SVCURRENTCOMPANY>" + Esc(companyName) + @"</SVCURRENTCOMPANY>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""FCCompanyGstColl"">
            <TYPE>Company</TYPE>
            " + methods + @"
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";
        }

        private static string BuildVoucherRequest(string companyName, DateTime from, DateTime to)
        {
            // Bounds the voucher collection with SVFROMDATE and SVTODATE written as yyyyMMdd. Each
            // voucher fetches only the three company-side GST fields that ScanVouchers reads.
            return @"
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>FCCompanyGstVch</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        <SVCURRENTCOMPANY>" + Esc(companyName) + @"</SVCURRENTCOMPANY>
        <SVFROMDATE TYPE=""Date"">" + from.ToString("yyyyMMdd") + @"</SVFROMDATE>
        <SVTODATE TYPE=""Date"">" + to.ToString("yyyyMMdd") + @"</SVTODATE>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""FCCompanyGstVch"">
            <TYPE>Voucher</TYPE>
            <FETCH>CMPGSTIN,CMPGSTSTATE,CMPGSTREGISTRATIONTYPE</FETCH>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        private static bool IsGstContext(string key)
        {
            // The substring test runs on the whole key, so a prefixed list key qualifies when
            // either the list name or the leaf tag contains one of these words.
            var k = key.ToUpperInvariant();
            return k.Contains("GST") || k.Contains("EWAY") || k.Contains("EINV")
                || k.Contains("REGISTRATION") || k.Contains("PLACEOFSUPPLY");
        }

        private static bool SameRec(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // Equal counts, plus every key of a being present in b with an ordinally equal value,
            // means the two records hold the same pairs. Key lookup uses b's case-insensitive
            // comparer.
            if (a.Count != b.Count) return false;
            foreach (var kv in a) { if (!(b.TryGetValue(kv.Key, out var v) && v == kv.Value)) return false; }
            return true;
        }

        private static string Flag(bool? b) => b == null ? "-" : (b == true ? "Yes" : "No");

        /// <summary>
        /// Strips everything but letters and digits and lower-cases the rest; a null name becomes
        /// empty.
        /// </summary>
        private static string Norm(string s)
            => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        /// <summary>
        /// Every request goes through QueueTallyGateway, and its reply passes through
        /// TallyXml.Sanitize before any parsing.
        /// </summary>
        private static async Task<string> Post(string xml)
            => TallyXml.Sanitize(await QueueTallyGateway.PostAsync(xml));

        private static string Esc(string s) => System.Security.SecurityElement.Escape(s ?? "");

        private static XDocument SafeParse(string xml)
        {
            // CheckCharacters = false lets characters outside the XML character range through
            // instead of failing the load. Parse exceptions still propagate, and the scanners
            // treat them as no data.
            var settings = new XmlReaderSettings { CheckCharacters = false, IgnoreWhitespace = true };
            using (var sr = new System.IO.StringReader(xml))
            using (var rd = XmlReader.Create(sr, settings))
                return XDocument.Load(rd);
        }
    }
}

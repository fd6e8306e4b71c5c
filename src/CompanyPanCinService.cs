/*
 * Finds a company's PAN and CIN by scanning a Tally Company collection for values shaped like a
 * CIN in any tag, or shaped like a PAN in a tag whose name contains PAN or INCOMETAX. When that
 * yields no PAN, GetAsync asks TaxInvoiceService for the company's statutory data. It uses that
 * PAN, else the ten characters that follow the first two of a 15-character GSTIN. The CIN comes
 * only from the collection. Failures in either step are logged and leave the affected fields null.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Welnovel.Services;

namespace Welnovel
{
    /// <summary>
    /// Pulls a company's PAN and CIN from Tally Prime.
    ///
    /// Two sources, strictly in order:
    ///   1. A live COMPANY collection request (INCOMETAXNUMBER,
    ///      CORPORATEIDENTITYNO).
    ///   2. When no PAN came back, the company's statutory data: its PAN,
    ///      else the PAN embedded in a valid 15-character GSTIN.
    /// Fails open either way — an empty <see cref="PanCinInfo"/> just
    /// leaves the company's row out of the grid.
    /// </summary>
    public class PanCinInfo
    {
        public string Pan { get; set; }
        public string Cin { get; set; }
        /// <summary>Where the PAN came from, for logging/display.</summary>
        public string PanSource { get; set; }
        /// <summary>
        /// Holds the local tag name the CIN was read from; it is set only by the collection scan.
        /// </summary>
        public string CinSource { get; set; }
    }

    public class CompanyPanCinService
    {
        private const string PanTag = "INCOMETAXNUMBER";
        private const string CinTag = "CORPORATEIDENTITYNO";

        public async Task<PanCinInfo> GetAsync(string companyName)
        {
            var info = new PanCinInfo();
            try
            {
                Scan(await Post(BuildCollectionRequest(companyName)), companyName, info);
            }
            catch (Exception ex) { LogService.Log("PAN/CIN collection request failed: " + ex.Message); }

            // The fallback runs only when no PAN was found, whether or not a CIN came back.
            if (string.IsNullOrEmpty(info.Pan))
            {
                // Source 2: the company's statutory data.
                try
                {
                    var stat = await TaxInvoiceService.GetCompanyStatutoryAsync(companyName);
                    if (stat != null)
                    {
                        if (!string.IsNullOrWhiteSpace(stat.Pan))
                        {
                            // The statutory PAN is trimmed and upper-cased but, unlike the
                            // GSTIN-derived one, is not checked against PanRx.
                            info.Pan = stat.Pan.Trim().ToUpperInvariant();
                            info.PanSource = "statutory";
                        }
                        else if (!string.IsNullOrWhiteSpace(stat.Gstin) && stat.Gstin.Trim().Length == 15)
                        {
                            // GSTIN chars 3-12 are the firm's PAN.
                            var derived = stat.Gstin.Trim().ToUpperInvariant().Substring(2, 10);
                            // For example, a GSTIN of 27ABCDE1234F1Z5 gives Substring(2, 10) =
                            // ABCDE1234F, which matches PanRx and is kept. A slice that does not
                            // match leaves Pan null.
                            if (PanRx.IsMatch(derived))
                            {
                                info.Pan = derived;
                                info.PanSource = "GSTIN (chars 3-12)";
                            }
                        }
                    }
                }
                catch (Exception ex) { LogService.Log("PAN/CIN statutory fallback failed: " + ex.Message); }
            }

            LogService.Log("PAN/CIN for " + companyName + ": pan=" + (info.Pan ?? "-")
                + " (" + (info.PanSource ?? "-") + ") cin=" + (info.Cin ?? "-")
                + " (" + (info.CinSource ?? "-") + ")");
            return info;
        }

        private static void Scan(string xml, string companyName, PanCinInfo info)
        {
            if (string.IsNullOrWhiteSpace(xml)) return;
            XDocument doc;
            try { doc = SafeParse(xml); }
            catch { return; }

            // Multi-company Tally returns one <COMPANY> per company — only
            // the asked company's block is read. Fall back to the whole
            // document only when the response carries no COMPANY wrappers.
            var companies = doc.Descendants("COMPANY").ToList();
            XElement target = null;
            if (companies.Count > 0)
            {
                var want = (companyName ?? "").Trim();
                var wantN = Norm(want);
                foreach (var c in companies)
                {
                    // Same selection as the GST service: an exact case-insensitive name wins at
                    // once, otherwise the first block whose Norm form matches is kept.
                    var nm = ((string)c.Attribute("NAME") ?? (string)c.Element("NAME") ?? "").Trim();
                    if (string.Equals(nm, want, StringComparison.OrdinalIgnoreCase)) { target = c; break; }
                    if (target == null && Norm(nm) == wantN) target = c;
                }
                if (target == null) return; // not this company's block → caller falls back
            }

            // Without a COMPANY wrapper, FCNAME elements mark whose values
            // follow; only values after the asked company's FCNAME are read.
            var fcNames = doc.Descendants("FCNAME").ToList();
            // Reading starts on when a COMPANY block was chosen or the document has no FCNAME
            // markers. With markers and no block it starts off, so values before the first FCNAME
            // are skipped.
            bool flagScan = target != null || fcNames.Count == 0;

            var scope = target != null ? target.Descendants() : doc.Descendants();
            foreach (var el in scope)
            {
                if (el.HasElements) continue;
                var keyU = el.Name.LocalName.ToUpperInvariant();
                var valU = (el.Value ?? "").Trim().ToUpperInvariant();
                if (keyU == "FCNAME")
                {
                    // Each FCNAME turns reading on only for an exact trimmed, upper-cased match
                    // with the company name, so a later FCNAME for another company turns it off
                    // again. No Norm loosening applies here.
                    flagScan = string.Equals(valU, (companyName ?? "").Trim().ToUpperInvariant(),
                        StringComparison.Ordinal);
                    continue;
                }
                if (!flagScan) continue;
                if (valU.Length == 0) continue;
                // Any leaf value containing the CIN shape is taken whatever its tag, and the first
                // one in document order wins. The shape is L or U, five digits, two letters, four
                // digits, three letters, six digits.
                if (string.IsNullOrEmpty(info.Cin) && CinRx.IsMatch(valU))
                {
                    info.Cin = CinRx.Match(valU).Value;
                    info.CinSource = el.Name.LocalName;
                }
                if (string.IsNullOrEmpty(info.Pan) && PanRx.IsMatch(valU))
                {
                    // A PAN-shaped value counts only under a tag whose name contains PAN or
                    // INCOMETAX; the first such value in document order wins.
                    if (keyU.Contains("PAN") || keyU.Contains("INCOMETAX"))
                    {
                        info.Pan = PanRx.Match(valU).Value;
                        info.PanSource = el.Name.LocalName;
                    }
                }
            }
        }

        private static string BuildCollectionRequest(string companyName)
        {
            var fetch = PanTag + "," + CinTag;
            // Fetches only INCOMETAXNUMBER and CORPORATEIDENTITYNO over the Company type. The
            // company name is XML-escaped before it goes into SVCURRENTCOMPANY.
            return @"
<ENVELOPE>
  <HEADER>
    <VERSION>1</VERSION>
    <TALLYREQUEST>Export</TALLYREQUEST>
    <TYPE>Collection</TYPE>
    <ID>FCPanCinColl</ID>
  </HEADER>
  <BODY>
    <DESC>
      <STATICVARIABLES>
        <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
        <SVCURRENTCOMPANY>" + Esc(companyName) + @"</SVCURRENTCOMPANY>
      </STATICVARIABLES>
      <TDL>
        <TDLMESSAGE>
          <COLLECTION NAME=""FCPanCinColl"">
            <TYPE>Company</TYPE>
            <FETCH>" + fetch + @"</FETCH>
          </COLLECTION>
        </TDLMESSAGE>
      </TDL>
    </DESC>
  </BODY>
</ENVELOPE>";
        }

        private static string Norm(string s)
            => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        private static async Task<string> Post(string xml)
            => TallyXml.Sanitize(await QueueTallyGateway.PostAsync(xml));

        private static string Esc(string s) => System.Security.SecurityElement.Escape(s ?? "");

        private static XDocument SafeParse(string xml)
        {
            // CheckCharacters = false lets characters outside the XML character range load. A
            // parse failure throws, and Scan turns that into no data.
            var settings = new XmlReaderSettings { CheckCharacters = false, IgnoreWhitespace = true };
            using (var sr = new System.IO.StringReader(xml))
            using (var rd = XmlReader.Create(sr, settings))
                return XDocument.Load(rd);
        }

        private static readonly Regex CinRx = new Regex(
            @"\b[LU]\d{5}[A-Z]{2}\d{4}[A-Z]{3}\d{6}\b",
            RegexOptions.Compiled);

        /// <summary>
        /// Five letters, four digits, then a letter. Word boundaries stop it from matching inside a
        /// longer alphanumeric run, so the PAN slice inside a GSTIN is not picked up by Scan.
        /// </summary>
        private static readonly Regex PanRx = new Regex(
            @"\b[A-Z]{5}\d{4}[A-Z]\b",
            RegexOptions.Compiled);
    }
}

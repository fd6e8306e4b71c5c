using System.Globalization;
using System.Text.RegularExpressions;

namespace Welnovel.Services
{
    /// <summary>
    /// Makes a Tally reply loadable by XmlDocument: drops characters and numeric character
    /// references that XML 1.0 forbids (such as &amp;#4;), escapes stray ampersands and turns
    /// prefixed tags such as UDF:NAME into UDF_NAME, since Tally declares no namespace for them.
    /// </summary>
    public static class TallyXml
    {
        public static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            string xml = Regex.Replace(raw, @"&#(x[0-9a-fA-F]+|\d+);", m =>
            {
                string n = m.Groups[1].Value;
                bool ok = n[0] == 'x' || n[0] == 'X'
                    ? int.TryParse(n.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code)
                    : int.TryParse(n, out code);
                return ok && IsXmlChar(code) ? m.Value : "";
            });
            xml = Regex.Replace(xml, @"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\uD800-\uDFFF]", "");
            xml = QueueTallyGateway.FixAmpersands(xml);
            return Regex.Replace(xml, @"<(/?)([A-Za-z_][\w.\-]*):([A-Za-z_])", "<$1$2_$3");
        }

        private static bool IsXmlChar(int c)
            => c == 0x9 || c == 0xA || c == 0xD || (c >= 0x20 && c <= 0xD7FF)
               || (c >= 0xE000 && c <= 0xFFFD) || (c >= 0x10000 && c <= 0x10FFFF);
    }
}

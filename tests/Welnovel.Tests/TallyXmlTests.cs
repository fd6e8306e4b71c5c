/*
 * Checks the text clean-up that runs before a raw Tally reply can load as XML.
 */
using System.Xml;
using Welnovel.Services;
using Xunit;

namespace Welnovel.Tests
{
    public class TallyXmlTests
    {
        [Fact]
        public void Sanitize_makes_a_raw_tally_reply_loadable()
        {
            // Sanitize must escape the bare ampersands, drop the &#4; reference and the raw
            // U+0001, keep the valid &amp; and &#65; references, and change the UDF: prefix colon
            // to an underscore.
            string raw = "<ENVELOPE><VOUCHER><NARRATION>R & D&#4; \u0001ok &amp; &#65;</NARRATION>"
                       + "<UDF:VEHICLENO.LIST><UDF:VEHICLENO>KA01</UDF:VEHICLENO></UDF:VEHICLENO.LIST></VOUCHER></ENVELOPE>";
            var doc = new XmlDocument();
            doc.LoadXml(TallyXml.Sanitize(raw));
            Assert.Equal("R & D ok & A", doc.SelectSingleNode("//NARRATION").InnerText);
            Assert.Equal("KA01", doc.SelectSingleNode("//UDF_VEHICLENO.LIST/UDF_VEHICLENO").InnerText);
        }

        [Fact]
        public void FixAmpersands_escapes_only_bare_ampersands()
        {
            // References that are already valid stay as they are; &nbsp; is not an XML entity, so
            // its ampersand is escaped.
            Assert.Equal("A &amp; B &amp; &lt; &#38; &#x26; &amp;nbsp;",
                QueueTallyGateway.FixAmpersands("A & B &amp; &lt; &#38; &#x26; &nbsp;"));
        }
    }
}

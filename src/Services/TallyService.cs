/*
 * Turns XML text into JSON strings for the rest of the program, and builds a list of months for a
 * financial year. Each parser first cleans the text so that XDocument.Parse gets well-formed
 * input. It then walks fixed element names, reads amounts with the invariant culture, makes them
 * positive with Math.Abs, and serializes the result with Newtonsoft.Json. The class keeps no
 * state, so its methods can be called in any order. Only ParsePartyContacts catches errors; the
 * other parsers let parse exceptions reach the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Xml.Linq;
using Welnovel.Models;

namespace Welnovel.Services
{
    public class TallyService
    {
        
        /// <summary>
        /// Makes one entry per month, starting at year.startdate and going on while the date is on
        /// or before today. year.enddate is only copied into each entry and does not end the loop.
        /// For example, a start of 1-Apr-2024 and a today of 15-Jun-2024 give April, May and June.
        /// The step keeps the day of the start date, so a start on the 15th leaves out the current
        /// month until its 15th. A start date after today gives an empty list.
        /// </summary>
        public List<FinancialMonth> GetCurrentFinancialYearMonths(FinancialYearModel year)
        {
            List<FinancialMonth> months = new List<FinancialMonth>();
            DateTime currentDate = DateTime.Today;
            DateTime startOfYear = year.startdate;
            DateTime endOfYear = year.enddate;

            // Loop through months from the financial year start to the current month
            for (DateTime date = startOfYear; date <= currentDate; date = date.AddMonths(1))
            {
                // monthStart is the first of the month and monthEnd is the day before the next
                // month's first, so February 2024 ends on 29-Feb-2024. These formats use the
                // current culture, so month names follow it.
                DateTime monthStart = new DateTime(date.Year, date.Month, 1);
                DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);

                months.Add(new FinancialMonth
                {
                    MonthNumber = date.Month,
                    MonthName = date.ToString("MMMM"),
                    StartDate = monthStart.ToString("dd-MMM-yyyy"),
                    EndDate = monthEnd.ToString("dd-MMM-yyyy"),
                    YearStartDate = startOfYear.ToString("dd-MMM-yyyy"),
                    YearEndDate = endOfYear.ToString("dd-MMM-yyyy")
                });
            }

            return months;
        }

        /// <summary>
        /// Pairs the DSPPERIOD and DSPACCINFO children of the root by position and turns each pair
        /// into one period record. The debit amount becomes inflow and the credit amount becomes
        /// outflow.
        /// </summary>
        public string ConvertXmlToJson(string xml)
        {
            // Clean invalid XML
            xml = RemoveInvalidXmlChars(xml);

            // Parse XML
            XDocument xdoc = XDocument.Parse(xml);

            var periods = xdoc.Root.Elements("DSPPERIOD").ToList();
            var accInfos = xdoc.Root.Elements("DSPACCINFO").ToList();

            var dataList = new List<PeriodData>();

            // Stops at the shorter of the two lists. For example, 12 periods and 11 account blocks
            // give 11 records, and the extra period is dropped.
            for (int i = 0; i < periods.Count && i < accInfos.Count; i++)
            {
                // The period text is passed on as it is, without being parsed as a date.
                string periodStr = periods[i].Value.Trim(); // e.g. 202501

                // Get Debit Amount = inflow
                string inflowStr = accInfos[i].Element("DSPDRAMT")?.Element("DSPDRAMTA")?.Value?.Trim();

                // Get Credit Amount = outflow
                string outflowStr = accInfos[i].Element("DSPCRAMT")?.Element("DSPCRAMTA")?.Value?.Trim();

                // A missing element, blank text or a failed TryParse all leave the amount at 0.
                // NumberStyles.Any accepts signs, thousands separators, parentheses and currency
                // symbols.
                decimal inflow = 0;
                decimal outflow = 0;

                if (!string.IsNullOrWhiteSpace(inflowStr))
                {
                    // Parse and convert to positive value
                    decimal.TryParse(inflowStr, NumberStyles.Any, CultureInfo.InvariantCulture, out inflow);
                    inflow = Math.Abs(inflow);
                }

                if (!string.IsNullOrWhiteSpace(outflowStr))
                {
                    // Parse and convert to positive value
                    decimal.TryParse(outflowStr, NumberStyles.Any, CultureInfo.InvariantCulture, out outflow);
                    outflow = Math.Abs(outflow);
                }

                dataList.Add(new PeriodData
                {
                    period = periodStr,
                    inflow = inflow,
                    outflow = outflow
                });
            }

            var root = new RootObject { data = dataList };

            return JsonConvert.SerializeObject(root, Formatting.Indented);
        }

        /// <summary>
        /// Cleans the text in stages before parsing. It drops entity references to character 4,
        /// then raw control characters other than tab, LF and CR, then blocks of UDF:*.LIST, and
        /// finally any UDF tags still left. It then turns each VOUCHER into a record with the
        /// party, dates, number, total and tax.
        /// </summary>
        public string ParseSalesVouchers(string xml)
        {
            // Remove invalid XML entities (e.g. &#4;)
            xml = System.Text.RegularExpressions.Regex.Replace(xml, @"&#x?0*4;", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            xml = System.Text.RegularExpressions.Regex.Replace(xml, @"[\x00-\x08\x0B\x0C\x0E-\x1F]", "");

            // The lazy match runs from a UDF list opener to the nearest list closer. With nesting,
            // it stops at the inner closer and leaves the outer closer behind; the final tag
            // removal below deletes that closer.
            xml = System.Text.RegularExpressions.Regex.Replace(
                               xml,
                               @"<UDF:[^>]+\.LIST\b[\s\S]*?</UDF:[^>]+\.LIST>",
                               "",
                               System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Iteratively remove any inner UDF:*.LIST that still contains other UDF tags.
            // Loop until no changes so nested closers don't confuse regexes.
            string innerListPattern = @"<UDF:[^>]+\.LIST>(?:(?!<UDF:)[\s\S])*?</UDF:[^>]+\.LIST>";
            // innerListPattern only takes openers with nothing between LIST and '>' and bodies
            // that hold no '<UDF:', so each pass removes the innermost lists. The loop always
            // ends, because every pass that changes the text also makes it shorter.
            string previous;
            do
            {
                previous = xml;
                xml = System.Text.RegularExpressions.Regex.Replace(xml, innerListPattern, "",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            } while (xml != previous);

            // Finally remove any remaining open/close UDF tags (safety for any leftover tags/fragments)
            xml = System.Text.RegularExpressions.Regex.Replace(
                xml,
                @"</?UDF:[^>]+>",
                "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Parse cleaned XML
            XDocument xdoc = XDocument.Parse(xml);
            // Descendants finds VOUCHER elements at any depth, not just under the root.
            var vouchers = xdoc.Descendants("VOUCHER");

            var dataList = new List<dynamic>();

            foreach (var voucher in vouchers)
            {
                // A DATE such as 20250131 becomes 31-Jan-2025. Any other form gives an empty
                // string.
                string rawDate = voucher.Element("DATE")?.Value?.Trim();
                string formattedDate = "";
                if (!string.IsNullOrWhiteSpace(rawDate) &&
                    DateTime.TryParseExact(rawDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateValue))
                {
                    formattedDate = dateValue.ToString("dd-MMM-yyyy");
                }

                decimal totalAmount = 0;
                decimal taxAmount = 0;

                // The total is the absolute AMOUNT of the first ledger entry whose trimmed
                // LEDGERNAME is exactly equal to the party name, with letter case counted. If
                // PARTYLEDGERNAME is missing, partyName is null, and the first entry with no
                // LEDGERNAME then matches, because null equals null.
                string partyName = voucher.Element("PARTYLEDGERNAME")?.Value?.Trim();

                // Get total sales amount for the specific party (customer)
                var totalEntry = voucher.Elements("ALLLEDGERENTRIES.LIST")
                    .FirstOrDefault(x =>
                        (x.Element("LEDGERNAME")?.Value?.Trim()) == partyName);

                if (totalEntry != null)
                {
                    decimal.TryParse(totalEntry.Element("AMOUNT")?.Value,
                        NumberStyles.Any, CultureInfo.InvariantCulture, out totalAmount);
                    totalAmount = Math.Abs(totalAmount);
                }

              
                // Tax detection — do not rely solely on prefixed tax names.
                // Treat any ledger name that contains a tax keyword and is not a Sales ledger as a tax.
                string[] taxKeywords = new[]
                {
                    "CGST", "SGST", "IGST", "GST", "CESS", "TDS", "TCS"
                };

                // Adds up the absolute amounts of the matching entries. For example, "Output CGST"
                // at -90 and "Output SGST" at -90 give 180. A name such as "Sales-GST" is left out
                // by the prefix test.
                foreach (var taxEntry in voucher.Elements("ALLLEDGERENTRIES.LIST")
                    .Where(x =>
                    {
                        var ledgerName = (x.Element("LEDGERNAME")?.Value ?? "").Trim();
                        if (string.IsNullOrEmpty(ledgerName)) return false;

                        // Exclude sales-type ledgers (e.g., "Sales", "Sales-16%", "Sale - ...")
                        if (ledgerName.StartsWith("Sales", StringComparison.OrdinalIgnoreCase)) return false;
                        if (ledgerName.StartsWith("Sale ", StringComparison.OrdinalIgnoreCase)) return false;

                        // Consider it a tax if ledger contains any known tax keyword
                        string upper = ledgerName.ToUpperInvariant();
                        // Upper-casing first makes the keyword test ignore letter case, so "igst
                        // payable" matches. A keyword can also match inside a longer word.
                        return taxKeywords.Any(k => upper.Contains(k));
                    }))
                {
                    // An AMOUNT that cannot be parsed becomes 0 and adds nothing.
                    decimal.TryParse(taxEntry.Element("AMOUNT")?.Value,
                        NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amt);

                    // invoice amount are negative in tally export; convert to positive for display
                    taxAmount += Math.Abs(amt);
                }

                // Json.NET writes an ExpandoObject as an object with these keys in the order they
                // are set. duedate gets the same formatted voucher date as invoicedate. A missing
                // VOUCHERNUMBER is written as null.
                dynamic record = new ExpandoObject();
                record.partyledgername = partyName;
                record.invoicedate = formattedDate;
                record.duedate = formattedDate;
                record.invoiceno = voucher.Element("VOUCHERNUMBER")?.Value?.Trim();
                record.totalamount = totalAmount;
                record.taxamount = taxAmount;
                dataList.Add(record);
            }

            return JsonConvert.SerializeObject(dataList, Formatting.Indented);
        }

        /// <summary>
        /// Reads each LEDGER and its contact children into an anonymous object; missing fields
        /// become empty strings. Any exception is written to the console and the method returns
        /// "[]".
        /// </summary>
        public string ParsePartyContacts(string xmlResponse)
        {
            try
            {
                XDocument xdoc = XDocument.Parse(RemoveInvalidXmlChars(xmlResponse));
                var contacts = new List<object>();

                // Each LEDGER element carries its name as the NAME attribute
                foreach (var ledger in xdoc.Descendants("LEDGER"))
                {
                    string ledgerName = ledger.Attribute("NAME")?.Value?.Trim();
                    // A ledger with no NAME attribute, or a blank one, is skipped.
                    if (string.IsNullOrEmpty(ledgerName)) continue;

                    // Contact fields are direct children of the LEDGER element
                    string contactName = ledger.Element("CONTACTNAME")?.Value?.Trim() ?? "";
                    string mobile = ledger.Element("MOBILENUMBER")?.Value?.Trim() ?? "";
                    string landline = ledger.Element("TELEPHONENUMBER")?.Value?.Trim() ?? "";
                    string email = ledger.Element("EMAIL")?.Value?.Trim() ?? "";

                    // If CONTACTNAME is empty, use the ledger name as the party's proper name
                    if (string.IsNullOrEmpty(contactName))
                        contactName = ledgerName;

                    contacts.Add(new
                    {
                        name = ledgerName,
                        contactname = contactName,
                        mobile = mobile,
                        landline = landline,
                        email = email
                    });
                }

                // The camelCase resolver leaves these keys unchanged, because they are already all
                // lowercase.
                return JsonConvert.SerializeObject(contacts, new JsonSerializerSettings
                {
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error parsing party contacts XML: " + ex.Message);
                return "[]";
            }
        }

        /// <summary>
        /// Null or empty text is returned as it is. Only raw characters are filtered, so a
        /// reference such as &amp;#4; passes through to the parser unchanged.
        /// </summary>
        private static string RemoveInvalidXmlChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // Keeps only XML 1.0 characters, and surrogate halves (0xD800 to 0xDFFF), which pair
            // into characters beyond the BMP, such as emoji; 0xFFFE and 0xFFFF are dropped.
            return new string(text.Where(c =>
                (c == 0x9 || c == 0xA || c == 0xD) ||
                (c >= 0x20 && c <= 0xD7FF) || char.IsSurrogate(c) ||
                (c >= 0xE000 && c <= 0xFFFD)).ToArray());
        }

        /// <summary>
        /// Cleans and walks the XML the same way as ParseSalesVouchers. The tax filter only looks
        /// for GST names and does not exclude sales ledgers. The output keys are partyledgername,
        /// voucherdate and voucherno.
        /// </summary>
        public string ParsePurchaseVouchers(string xml)
        {
            // Remove invalid XML entities (e.g. &#4;)
            xml = System.Text.RegularExpressions.Regex.Replace(xml, @"&#x?0*4;", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            xml = System.Text.RegularExpressions.Regex.Replace(xml, @"[\x00-\x08\x0B\x0C\x0E-\x1F]", "");

            xml = System.Text.RegularExpressions.Regex.Replace(
                               xml,
                               @"<UDF:[^>]+\.LIST\b[\s\S]*?</UDF:[^>]+\.LIST>",
                               "",
                               System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Iteratively remove any inner UDF:*.LIST that still contains other UDF tags.
            // Loop until no changes so nested closers don't confuse regexes.
            string innerListPattern = @"<UDF:[^>]+\.LIST>(?:(?!<UDF:)[\s\S])*?</UDF:[^>]+\.LIST>";
            string previous;
            do
            {
                previous = xml;
                xml = System.Text.RegularExpressions.Regex.Replace(xml, innerListPattern, "",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            } while (xml != previous);

            // Finally remove any remaining open/close UDF tags (safety for any leftover tags/fragments)
            xml = System.Text.RegularExpressions.Regex.Replace(
                xml,
                @"</?UDF:[^>]+>",
                "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Parse cleaned XML
            XDocument xdoc = XDocument.Parse(xml);
            var vouchers = xdoc.Descendants("VOUCHER");

            var dataList = new List<dynamic>();

            foreach (var voucher in vouchers)
            {
                string rawDate = voucher.Element("DATE")?.Value?.Trim();
                string formattedDate = "";
                if (!string.IsNullOrWhiteSpace(rawDate) &&
                    DateTime.TryParseExact(rawDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateValue))
                {
                    formattedDate = dateValue.ToString("dd-MMM-yyyy");
                }

                decimal totalAmount = 0;
                decimal taxAmount = 0;

                // Compares each entry with PARTYLEDGERNAME, which is read again for every entry.
                // If both names are missing, both sides are null, so the first entry with no
                // LEDGERNAME becomes the total.
                var totalEntry = voucher.Elements("ALLLEDGERENTRIES.LIST")
    .FirstOrDefault(x => x.Element("LEDGERNAME")?.Value?.Trim() == voucher.Element("PARTYLEDGERNAME")?.Value?.Trim());


                if (totalEntry != null)
                {
                    decimal.TryParse(totalEntry.Element("AMOUNT")?.Value,
                        NumberStyles.Any, CultureInfo.InvariantCulture, out totalAmount);
                    totalAmount = Math.Abs(totalAmount);
                }

                foreach (var taxEntry in voucher.Elements("ALLLEDGERENTRIES.LIST")
                    .Where(x =>
                    {
                        // ToUpper uses the current culture. A missing LEDGERNAME gives "", which
                        // never matches.
                        var name = x.Element("LEDGERNAME")?.Value?.ToUpper() ?? "";
                        return name.Contains("CGST") || name.Contains("SGST") || name.Contains("IGST") || name.Contains("GST");
                    }))
                {
                    decimal.TryParse(taxEntry.Element("AMOUNT")?.Value,
                        NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amt);

                    taxAmount += Math.Abs(amt); // invoice amount are negative in tally export
                }

                dynamic record = new ExpandoObject();
                record.partyledgername = voucher.Element("PARTYLEDGERNAME")?.Value?.Trim();
                record.voucherdate = formattedDate;
                record.voucherno = voucher.Element("VOUCHERNUMBER")?.Value?.Trim();
                record.totalamount = totalAmount;
                record.taxamount = taxAmount;
                dataList.Add(record);
            }

            return JsonConvert.SerializeObject(dataList, Formatting.Indented);
        }
    }
}

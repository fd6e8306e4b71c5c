/*
 * Spells decimal amounts in English words using Indian grouping into crore, lakh, thousand and
 * hundred. Both public methods round to two places and split the value into a whole part and a
 * two-digit fraction. ConvertIndian then breaks each part into groups, passing every group below
 * 1000 to ConvertUnder1000 and TwoDigits. ToRupeesInWords adds currency labels and "Only"; ToWords
 * reads the fraction after "Point".
 */
using System;
using System.Text;

namespace Welnovel.Services
{
    /// <summary>
    /// Converts decimal amounts into words.
    /// </summary>
    internal class NumberToWordsConverter
    {
        /// <summary>
        /// This table is indexed 0 to 19. Entry 0 is empty, so a zero unit adds no word.
        /// </summary>
        private static readonly string[] Ones = {
            "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine",
            "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen",
            "Seventeen", "Eighteen", "Nineteen"
        };
        /// <summary>
        /// This table is indexed by the tens digit. Entries 0 and 1 are empty because TwoDigits
        /// reads values below 20 from Ones.
        /// </summary>
        private static readonly string[] Tens = {
            "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"
        };

        /// <summary>Rupees-and-paise form (default for output).</summary>
        public static string ToRupeesInWords(decimal amount, string currency = "₹", string subCurrency = "Paise")
        {
            bool neg = amount < 0;
            amount = Math.Abs(amount);
            amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);

            long rupees = (long)Math.Floor(amount);
            // For example, 12.345 rounds to 12.35 at the previous step, giving 12 rupees and 35
            // paise.
            int paisa = (int)Math.Round((amount - rupees) * 100m, 0, MidpointRounding.AwayFromZero);
            if (paisa == 100) { paisa = 0; rupees++; }

            var sb = new StringBuilder();
            if (neg) sb.Append("Minus ");

            // A tiny negative amount that rounds to zero returns this phrase without "Minus".
            if (rupees == 0 && paisa == 0) return "Zero " + currency + " Only";

            // For example, 1234.50 gives "₹ One Thousand Two Hundred and Thirty Four and Fifty
            // Paise Only". An amount below one rupee, such as 0.75, gives "Seventy Five Paise
            // Only" with no currency label.
            if (rupees > 0)
                sb.Append(currency).Append(' ').Append(ConvertIndian(rupees));
            if (paisa > 0)
            {
                if (rupees > 0) sb.Append(" and ");
                sb.Append(ConvertIndian(paisa)).Append(' ').Append(subCurrency);
            }
            sb.Append(" Only");
            return sb.ToString();
        }

        /// <summary>Plain whole + decimal words (invoice-style "X Point Y").</summary>
        public static string ToWords(decimal amount)
        {
            bool neg = amount < 0;
            amount = Math.Abs(amount);
            amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);

            long whole = (long)Math.Floor(amount);
            int dec = (int)Math.Round((amount - whole) * 100m, 0, MidpointRounding.AwayFromZero);
            if (dec == 100) { dec = 0; whole++; }

            var sb = new StringBuilder();
            if (neg) sb.Append("Minus ");
            sb.Append(whole == 0 ? "Zero" : ConvertIndian(whole));
            // The two decimals are read as one number, so 3.05 gives "Three Point Zero Five" and
            // 3.5 gives "Three Point Fifty".
            if (dec > 0) sb.Append(" Point ").Append(dec < 10 ? "Zero " : "").Append(ConvertIndian(dec));
            return sb.ToString();
        }

        private static string ConvertIndian(long number)
        {
            if (number == 0) return "Zero";
            if (number < 0)  return "Minus " + ConvertIndian(-number);
            if (number < 1000) return ConvertUnder1000(number);

            // Crores may exceed 99 and recurse, so 1500000000 gives "One Hundred and Fifty Crore".
            // Lakhs and thousands stay below 100 and fit ConvertUnder1000. For example, 20500300
            // gives "Two Crore Five Lakh Three Hundred".
            long crores = number / 10000000;
            long rem = number % 10000000;
            var sb = new StringBuilder();

            if (crores > 0) sb.Append(ConvertIndian(crores)).Append(" Crore");

            if (rem > 0)
            {
                long lakhs = rem / 100000;
                long r2 = rem % 100000;
                long thou = r2 / 1000;
                long hund = r2 % 1000;

                if (lakhs > 0) { if (sb.Length > 0) sb.Append(' '); sb.Append(ConvertUnder1000(lakhs)).Append(" Lakh"); }
                if (thou  > 0) { if (sb.Length > 0) sb.Append(' '); sb.Append(ConvertUnder1000(thou)).Append(" Thousand"); }
                if (hund  > 0) { if (sb.Length > 0) sb.Append(' '); sb.Append(ConvertUnder1000(hund)); }
            }
            return sb.ToString();
        }

        private static string ConvertUnder1000(long n)
        {
            if (n == 0) return "";
            long h = n / 100;
            long rem = n % 100;
            var sb = new StringBuilder();

            if (h > 0)
            {
                sb.Append(Ones[h]).Append(" Hundred");
                // "and" appears only inside a group, as in "Three Hundred and Five". Between
                // groups there is only a space, so 1005 gives "One Thousand Five".
                if (rem > 0) sb.Append(" and ");
            }
            if (rem > 0) sb.Append(TwoDigits(rem));
            return sb.ToString();
        }

        private static string TwoDigits(long n)
        {
            if (n < 20) return Ones[n];
            long t = n / 10;
            long u = n % 10;
            if (u == 0) return Tens[t];
            return Tens[t] + " " + Ones[u];
        }
    }
}

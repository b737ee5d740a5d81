/*
 * Checks email strings loosely and maps matched domains to ASCII form; IsValidEmail only tests the
 * length and the presence of '@' and '.'.
 */
using System;
using System.Text.RegularExpressions;
using System.Net.Mail;
using System.Linq;
using System.Globalization;

namespace Renrilin
{
    public class RegexUtilities
    {
        static bool invalid = false;

        public static bool IsValidEmail(string strIn)
        {
            if (strIn.Length < 5) //at least a@b.du
            {
                return false;
            }
            if (!strIn.Contains('@'))
            {
                return false;
            }
            if (!strIn.Contains('.'))
            {
                return false;
            }

            return true;

        }
        /// <summary>
        /// Returns match group 1 plus group 2 run through IdnMapping.GetAscii, e.g.
        /// "bücher.example" becomes "xn--bcher-kva.example"; an ArgumentException sets the static
        /// invalid flag and keeps the domain unconverted.
        /// </summary>
        private static string DomainMapper(Match match)
        {
            // IdnMapping class with default property values.
            IdnMapping idn = new IdnMapping();

            string domainName = match.Groups[2].Value;
            try
            {
                domainName = idn.GetAscii(domainName);
            }
            catch (ArgumentException)
            {
                invalid = true;
            }
            return match.Groups[1].Value + domainName;
        }
    } // end of class RegexUtilities
}

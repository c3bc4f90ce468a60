/*
 * Produces the next number by incrementing the counter and keeping only the rightmost zero-padded
 * digits that fit after the prefix. It returns an empty string when that slice or the prefix is
 * invalid.
 */
using System.Globalization;
using Microsoft.VisualBasic;

namespace Allevik.Platform.Application
{
    public static class ErpLegacyNumberPattern
    {
        public static string Next(string prefix, int last, int length)
        {
            try
            {
                int value = last + 1;
                // With prefix "A", last 41 and length 5, this yields "A0042".
                return prefix + Strings.Right("00000000000000000000000000000000000000000000000000000000" + value.ToString(CultureInfo.CurrentCulture), length - prefix.Length);
            }
            catch (ArgumentException)
            {
                return "";
            }
            catch (NullReferenceException)
            {
                return "";
            }
        }
    }
}

/*
 * Produces the next number by incrementing the counter and left-padding it with zeros to fill the
 * length left after the prefix. It throws ArgumentException for invalid arguments or when the
 * digits no longer fit.
 */
using System.Globalization;

namespace Allevik.Platform.Application
{
    public static class ErpNumberPattern
    {
        public static string Next(string prefix, int last, int length)
        {
            prefix ??= "";
            if (last < 0 || last == int.MaxValue || length < 1 || length > 50 || prefix.Length >= length)
            {
                throw new ArgumentException("Numara şablonunun ön eki, sayacı veya uzunluğu geçersiz.");
            }
            string next = checked(last + 1).ToString(CultureInfo.InvariantCulture);
            // With prefix "AB", length 5 and last 999, "1000" needs four digits but only three
            // remain, so this throws.
            if (next.Length > length - prefix.Length) { throw new ArgumentException("Numara şablonunun sayısal alanı doldu. Şablonu ERP'de güncelleyin."); }
            return prefix + next.PadLeft(length - prefix.Length, '0');
        }
    }
}

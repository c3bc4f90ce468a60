/*
 * Reads typed values from a row keyed by field name, turning a missing key into empty text or zero
 * so callers need no null checks.
 */
using System;
using System.Collections.Generic;

namespace Allevik.Platform.Server;

internal static class MobileOrderValues
{
        internal static string Text(IReadOnlyDictionary<string, object> row, string key)
                => Convert.ToString(row.GetValueOrDefault(key)) ?? "";

        internal static decimal Number(IReadOnlyDictionary<string, object> row, string key)
                => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);

        /// <summary>
        /// Fractional values round half to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        internal static int Integer(IReadOnlyDictionary<string, object> row, string key)
                => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
}

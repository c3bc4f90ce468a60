/*
 * Converts values in row dictionaries into decimal, int, string or bool using invariant culture.
 * Null and DBNull become 0, "" or false.
 */
using System.Globalization;

namespace Allevik.Platform.Server;

internal static class ErpSqlValues
{
    internal static decimal N(IReadOnlyDictionary<string,object?> row,string field)=>row.GetValueOrDefault(field) is null or DBNull ? 0 : Convert.ToDecimal(row[field],CultureInfo.InvariantCulture);
    /// <summary>
    /// The cast truncates toward zero, so 2.9 becomes 2.
    /// </summary>
    internal static int I(IReadOnlyDictionary<string,object?> row,string field)=>(int)N(row,field);
    internal static string S(IReadOnlyDictionary<string,object?> row,string field)=>Convert.ToString(row.GetValueOrDefault(field),CultureInfo.InvariantCulture)??"";
    /// <summary>
    /// Strings always give false. Other non-null values are true when they convert to a non-zero
    /// number, so bool false, 0 and 0.0 all give false.
    /// </summary>
    internal static bool B(IReadOnlyDictionary<string,object?> row,string field)=>row.GetValueOrDefault(field) is bool value && value || row.GetValueOrDefault(field) is not null and not DBNull and not string && N(row,field)!=0;
}

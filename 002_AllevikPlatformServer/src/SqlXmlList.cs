using System.Globalization;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

/// <summary>
/// Sends a list of values to SQL Server as one xml parameter, so a list never becomes SQL text.
/// Materialize(name) declares and fills the table variable {name}_allevikRows from the parameter;
/// Rows(name) reads the parameter itself, aliased xmlValues, with the one column value, so it serves
/// with or without Materialize.
/// </summary>
internal static class SqlXmlList
{
    internal sealed record Parameter(string Xml);

    /// <summary>
    /// Values are written invariantly; a null value is left out.
    /// </summary>
    internal static Parameter Serialize<T>(IEnumerable<T> values) =>
        new(new XElement("l", values.Where(v => v is not null)
            .Select(v => new XElement("v", Convert.ToString(v, CultureInfo.InvariantCulture)))).ToString(SaveOptions.DisableFormatting));

    internal static string Materialize(string name) =>
        $"DECLARE {name}_allevikRows TABLE(value nvarchar(4000) NOT NULL);" +
        $"INSERT {name}_allevikRows(value) SELECT x.v.value('.','nvarchar(4000)') FROM {name}.nodes('/l/v') x(v);\n";

    internal static string Rows(string name) => $"(SELECT x.v.value('.','nvarchar(4000)') value FROM {name}.nodes('/l/v') x(v)) xmlValues";
}

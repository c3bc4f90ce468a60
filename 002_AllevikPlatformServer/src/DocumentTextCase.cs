/*
 * Upper-cases chosen text columns with Turkish casing, only for connections registered by Attach.
 * A value changes when its table is in a fixed list and its field sits in a set whose option flag
 * is on. PrepareCommand rewrites INSERT and UPDATE text and adds parameters for converted values,
 * while Prepare converts a column-value dictionary instead.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static class DocumentTextCase
{
    private static readonly ConditionalWeakTable<SqlConnection, DocumentTextCaseOptions> Options = new();
    private static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Table and field sets compare ordinally, so a name's case must match exactly.
    /// </summary>
    private static readonly HashSet<string> Tables = new(("Belgeler,BelgeDetaylari,BelgeDetayDepozito,Siparisler,SiparisDetaylari,Teklifler,TeklifDetaylari,KasaFisleri,BankaFisleri,BankaHareketleri,CekSenetBordrolari,CekSenetHareketleri,Cekler,Senetler,KrediKartHarcama,KrediKartHarcamaDetay,DekontFisleri,DekontHareketleri,MuhasebeFisleri,MuhasebeFisDetaylari,CariHareketFisleri,CariHareketleri,MalzemeFisleri,PersonelHareketFisleri,PersonelHareketleri,DemirbasBelgeleri,DemirbasBelgeDetaylari,MasrafDagilimFisleri,PaletFisleri,PaletHareket,PlanliOdemeFisi,PlanliOdemeDetayi,DepoYuklemeFis,Uretimler,UretimDetaylari").Split(','), StringComparer.Ordinal);
    private static readonly HashSet<string> Numbers = new(("No,SeriNo").Split(','), StringComparer.Ordinal);
    private static readonly HashSet<string> Descriptions = new(("Aciklama,Aciklama1,Aciklama2,Aciklama3,Aciklama4,Aciklama5,EkAciklama,GizliAciklama,GizliAciklamasi,DetayAciklama,KalemAciklamasi").Split(','), StringComparer.Ordinal);
    private static readonly HashSet<string> Codes = new(("Ozelkod,OzelKod,BelgeNo,BelgeOzelKodu,MakbuzNo,SerbestIrsaliyeNo,SerbestSiparisNo,EdefterBelgeNo,YatTesvikBelgeNo,IadeFaturaNo").Split(','), StringComparer.Ordinal);
    /// <summary>
    /// Attaching the same connection twice throws, since ConditionalWeakTable.Add rejects duplicate
    /// keys.
    /// </summary>
    internal static SqlConnection Attach(SqlConnection c, DocumentTextCaseOptions options) { Options.Add(c, options); return c; }
    internal static string Text(SqlConnection c, string table, string field, string value)
    {
        // The value passes through unchanged unless the connection is attached, the table is
        // listed, and the field's set is enabled.
        if (!Options.TryGetValue(c, out var options) || !Tables.Contains(table) || ((!options.Numbers || !Numbers.Contains(field)) && (!options.Descriptions || !Descriptions.Contains(field)) && (!options.Codes || !Codes.Contains(field)))) return value;
        // Example: with Descriptions on, an Aciklama value of istanbul becomes İSTANBUL, using the
        // Turkish dotted capital I.
        return value.ToUpper(Turkish);
    }
    internal static string PreserveUnchanged(string field, string original, string converted)
    {
        // Strips brackets and then doubles any inner ], so [Kod] and Kod both give [Kod].
        var column = "[" + field.Trim('[', ']').Replace("]", "]]") + "]";
        // Binary comparison ignores collation case rules. If the stored text already equals the
        // original parameter, the column keeps its value; otherwise it takes the converted one.
        return $"CASE WHEN CONVERT(varbinary(max),CONVERT(nvarchar(max),{column}))=CONVERT(varbinary(max),CONVERT(nvarchar(max),{original})) THEN CONVERT(nvarchar(max),{column}) ELSE {converted} END";
    }
    internal static void PrepareCommand(SqlCommand command)
    {
        var c = command.Connection;
        // Needs an attached connection, at least one flag on, and command text that starts with
        // INSERT or UPDATE.
        if (c == null || !Options.TryGetValue(c, out var options) || (!options.Numbers && !options.Descriptions && !options.Codes) || !Regex.IsMatch(command.CommandText, @"^\s*(INSERT|UPDATE)\b", RegexOptions.IgnoreCase)) return;
        string Parameter(string table, string field, string parameter)
        {
            // Missing parameters and non-string values keep their original parameter name.
            var raw = command.Parameters.Contains(parameter) ? command.Parameters[parameter].Value as string : null;
            if (raw == null) return parameter;
            var converted = Text(c, table, field.Trim('[', ']'), raw);
            if (converted == raw) return parameter;
            // The original parameter stays for the CASE comparison, and the converted text goes in
            // a new one, for example @textCase4 when four parameters exist.
            var name = "@textCase" + command.Parameters.Count;
            command.Parameters.AddWithValue(name, converted);
            return name;
        }
        // The SET clause runs up to WHERE, a semicolon or the end. Each converted field = @param
        // assignment becomes a PreserveUnchanged CASE.
        command.CommandText = Regex.Replace(command.CommandText, @"(?is)\bUPDATE\s+(?:dbo\.)?\[?(?<table>\w+)\]?\s+SET\s+(?<set>.*?)(?=\bWHERE\b|;|$)", m =>
            m.Value.Replace(m.Groups["set"].Value, Regex.Replace(m.Groups["set"].Value, @"(?<field>\[?\w+\]?)\s*=\s*(?<value>@\w+)", c =>
            {
                var original = c.Groups["value"].Value;
                var converted = Parameter(m.Groups["table"].Value, c.Groups["field"].Value, original);
                return c.Value.Replace(original, converted == original ? original : PreserveUnchanged(c.Groups["field"].Value, original, converted));
            })));
        command.CommandText = Regex.Replace(command.CommandText, @"(?is)\bINSERT\s+(?:INTO\s+)?(?:dbo\.)?\[?(?<table>\w+)\]?\s*\((?<fields>[^)]+)\)(?:\s+OUTPUT\s+INSERTED\.\[?\w+\]?)?\s*VALUES\s*\((?<values>[^)]+)\)", m =>
        {
            var fields = m.Groups["fields"].Value.Split(',');
            var values = m.Groups["values"].Value.Split(',');
            // Unequal counts, as when a value holds a comma, leave the statement untouched.
            if (fields.Length != values.Length) return m.Value;
            // Only bare parameters are swapped. Inserts need no CASE because no stored value
            // exists yet.
            for (var i = 0; i < fields.Length; i++) { var value = values[i].Trim(); if (Regex.IsMatch(value, @"^@\w+$")) values[i] = Parameter(m.Groups["table"].Value, fields[i].Trim(), value); }
            return m.Value.Remove(m.Groups["values"].Index - m.Index, m.Groups["values"].Length).Insert(m.Groups["values"].Index - m.Index, string.Join(',', values));
        });
    }
    internal static IReadOnlyDictionary<string, object?> Prepare(SqlConnection c, string table, IReadOnlyDictionary<string, object?> values)
    {
        if (!Tables.Contains(table) || !Options.TryGetValue(c, out var options) || (!options.Numbers && !options.Descriptions && !options.Codes)) return values;
        // Keys must still match the field names' exact case to be converted, and non-string values
        // pass through unchanged.
        return values.ToDictionary(p => p.Key, p => p.Value is string s ? Text(c, table, p.Key, s) : p.Value, StringComparer.OrdinalIgnoreCase);
    }
}

using System.Globalization;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Bank definition cards (dbo.Bankalar) and bank account cards (dbo.BankaHesaplari) of the signed-in
/// company: reads them and saves the string values the card form sends, converted to each column's
/// type.
/// </summary>
internal sealed class BankCardStore(SqlConnection connection, BankContext bank, int timeout)
{
    static readonly string[] DefinitionFields = ["ID", "SirketKodu", "Adi", "EntegrasyonId"];
    static readonly string[] AccountFields = ["ID", "SirketKodu", "BankaId", "HesapKodu", "HesapAdi", "HesapNo", "HesapTuru", "DovizTuru", "Iban", "Sube", "SubeKodu",
        "Il", "Ilce", "KrediLimiti", "TeminatTutari", "OzelKodu", "YetkiKodu", "BolumKodu", "Aktif", "Durumu", "BankaTakipBilgisi", "EntegrasyonId"];

    /// <summary>
    /// The card columns, bracketed, for a SELECT over the card table.
    /// </summary>
    internal static string Projection(bool definitions) => string.Join(",", (definitions ? DefinitionFields : AccountFields).Select(f => "[" + f + "]"));

    static string Table(bool definitions) => definitions ? "Bankalar" : "BankaHesaplari";

    internal Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction? transaction, CancellationToken ct, params (string Name, object? Value)[] args)
        => SqlRowReader.Read(connection, transaction, sql, timeout, ct, args);

    /// <summary>
    /// Unrestricted users see every card; others only cards whose authority code is empty or theirs
    /// and whose department is theirs.
    /// </summary>
    internal bool CanAccess(IReadOnlyDictionary<string, object?> row)
        => bank.Access.Unrestricted || (string.IsNullOrEmpty(Convert.ToString(row.GetValueOrDefault("YetkiKodu"))) || bank.Access.Codes.Contains(Convert.ToString(row.GetValueOrDefault("YetkiKodu"))))
            && (!row.ContainsKey("BolumKodu") || bank.Access.Departments.Contains(Convert.ToString(row.GetValueOrDefault("BolumKodu"))));

    /// <summary>
    /// Id 0 opens an empty card, whose version is that of an empty record like a copy's. A card of
    /// another company or out of the user's reach is denied.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Open(bool definitions, int id, SqlTransaction? transaction, CancellationToken ct)
    {
        if (id == 0) return new();
        var rows = await Rows($"SELECT {Projection(definitions)} FROM dbo.{Table(definitions)} {(transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE ID=@id AND SirketKodu=@company",
            transaction, ct, ("@id", id), ("@company", bank.Company));
        if (rows.Count != 1 || !CanAccess(rows[0])) throw new ErpAccessDeniedException();
        return rows[0];
    }

    /// <summary>
    /// The scope and the version the card was opened with must still hold. Only card fields are
    /// written; the company is always the signed-in one and a new account takes the given department.
    /// </summary>
    internal async Task<int> Save(bool definitions, BankCardSave input, string department, CancellationToken ct, Action verify)
    {
        verify();
        if (input.Scope != $"{bank.UserId}:{bank.Company}:{bank.CompanyId}") throw new CardRuleException("Şirket veya kullanıcı oturumu değişti. Kartı yeniden açın.", 409);
        if (input.Id < 0 || input.Values is null) throw new ArgumentException("Banka kartı geçersiz.");
        var fields = definitions ? DefinitionFields : AccountFields;
        if (input.Values.Keys.Any(k => !fields.Contains(k) || k is "ID" or "SirketKodu")) throw new ArgumentException("Banka kartı alanı geçersiz.");
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var old = input.Id == 0 ? new Dictionary<string, object?>() : await Open(definitions, input.Id, transaction, ct);
        if (input.Version != CashCardStore.Version(old)) throw new CardRuleException("Banka kartı değişti. Yeniden açın.", 409);
        var schema = await SqlRecordSchema.Read(connection, transaction, Table(definitions), timeout, ct);
        var values = input.Values.ToDictionary(p => p.Key, p => Value(schema, p.Key, p.Value));
        values["SirketKodu"] = bank.Company;
        if (!definitions && input.Id == 0 && !values.ContainsKey("BolumKodu")) values["BolumKodu"] = department;
        if (!definitions && !CanAccess(values)) throw new ErpAccessDeniedException();
        SqlRecordSchema.Validate(schema, values, input.Id == 0);
        var id = await SqlRecordWriter.Write(connection, transaction, Table(definitions), "ID", input.Id, values, timeout, ct);
        await ErpBusinessLog.Write(connection, transaction, timeout, bank.Company, bank.UserId, bank.UserName, 7, definitions ? 5 : 6, id,
            definitions ? "Banka tanımı kaydedildi" : "Banka hesabı kaydedildi", input.Id == 0, ct);
        await transaction.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// Form text as the column's type: an empty text is NULL, numbers are read invariantly and
    /// booleans accept true/false or 1/0.
    /// </summary>
    internal static object? Value(List<Dictionary<string, object?>> schema, string field, string? text)
    {
        var type = Convert.ToString(schema.FirstOrDefault(c => string.Equals(Convert.ToString(c["name"]), field, StringComparison.OrdinalIgnoreCase))?["type"]);
        if (string.IsNullOrWhiteSpace(text)) return type is "nvarchar" or "varchar" or "nchar" or "char" ? text ?? "" : null;
        try
        {
            return type switch
            {
                "int" => int.Parse(text, CultureInfo.InvariantCulture),
                "smallint" => short.Parse(text, CultureInfo.InvariantCulture),
                "tinyint" => byte.Parse(text, CultureInfo.InvariantCulture),
                "bigint" => long.Parse(text, CultureInfo.InvariantCulture),
                "decimal" or "numeric" or "money" => SqlRecordSchema.ComputedDecimal(schema, field, decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture)),
                "float" => double.Parse(text, CultureInfo.InvariantCulture),
                "bit" => text is "1" || bool.Parse(text is "0" ? "false" : text),
                "datetime" or "datetime2" or "date" or "smalldatetime" => DateTime.Parse(text, CultureInfo.InvariantCulture),
                _ => text,
            };
        }
        catch (FormatException) { throw new ArgumentException(field + " alanının değeri geçersiz."); }
        catch (OverflowException) { throw new ArgumentException(field + " alanı sayısal sınırı aşıyor."); }
    }
}

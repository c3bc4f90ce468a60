using System.Globalization;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Writes the ERP's own activity log (dbo.Log), the record the desktop ERP shows for every add,
/// change and delete, and builds the "Label: value · ..." detail texts stored with it.
/// </summary>
internal static class ErpBusinessLog
{
    /// <summary>
    /// A row that is neither added nor deleted is logged as changed. targetCompanyCode replaces
    /// the company code of the row; targetDatabase writes into that database's log instead.
    /// </summary>
    internal static async Task Write(SqlConnection connection, SqlTransaction? transaction, int timeout, string company,
        int userId, string userName, int module, int program, int recordId, string header, bool insert, CancellationToken ct,
        bool delete = false, string? oldValues = null, string? details = null, string? targetCompanyCode = null,
        string? targetDatabase = null)
    {
        string table = string.IsNullOrWhiteSpace(targetDatabase) ? "dbo.Log" : "[" + targetDatabase.Trim().Replace("]", "]]") + "].dbo.Log";
        string? text = oldValues == null ? details : details == null ? "Eski: " + oldValues : "Eski: " + oldValues + " · Yeni: " + details;
        await SqlRowReader.Read(connection, transaction,
            $"INSERT {table}(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) " +
            "VALUES(@now,@header,@details,@user,@name,@module,@program,@id,@company,@insert,@change,@delete)", timeout, ct,
            ("@now", DateTime.Now), ("@header", header), ("@details", text), ("@user", userId), ("@name", userName),
            ("@module", module), ("@program", program), ("@id", recordId), ("@company", targetCompanyCode ?? company),
            ("@insert", insert), ("@change", !insert && !delete), ("@delete", delete));
    }

    /// <summary>
    /// Empty values are left out: Fields(("No", 5), ("Açıklama", null)) gives "No: 5".
    /// </summary>
    internal static string Fields(params (string Label, object? Value)[] fields) =>
        string.Join(" · ", fields.Select(f => (f.Label, Value: Text(f.Value))).Where(f => f.Value.Length > 0)
            .Select(f => f.Label + ": " + f.Value));

    internal static string Card(object? code, object? name, object? description = null) =>
        Fields(("Kodu", code), ("Adı", name), ("Açıklama", description));

    internal static string RecordName(object? code, object? name) =>
        string.Join(" - ", new[] { Text(code), Text(name) }.Where(v => v.Length > 0));

    internal static string Document(object? date, object? number, object? type, decimal amount, string? customer,
        string? cash, string? bank, object? description, string amountLabel) =>
        Fields(("Tarih", date), ("No", number), ("Tür", type), (amountLabel, amount), ("Cari", customer), ("Kasa", cash),
            ("Banka", bank), ("Açıklama", description));

    /// <summary>
    /// Names the bank accounts of a document for its log text. Every account must still be in
    /// the user's authority code and department scope.
    /// </summary>
    internal static async Task<string> BankAccountNames(SqlConnection connection, SqlTransaction? transaction, int timeout,
        string company, IEnumerable<int> ids, Func<object?, bool> code, Func<object?, bool> department, CancellationToken ct)
    {
        var names = new List<string>();
        foreach (int id in ids.Where(id => id > 0).Distinct())
        {
            var rows = await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND ID=@id",
                timeout, ct, ("@company", company), ("@id", id));
            var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!code(row.GetValueOrDefault("YetkiKodu")) || !department(row.GetValueOrDefault("BolumKodu"))) throw new ErpAccessDeniedException();
            names.Add(RecordName(row.GetValueOrDefault("Kodu"), row.GetValueOrDefault("Adi")));
        }
        return string.Join(", ", names);
    }

    static string Text(object? value) => value switch
    {
        null => "",
        DateTime date => date.ToString(date.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
        decimal number => number.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? ""
    };
}

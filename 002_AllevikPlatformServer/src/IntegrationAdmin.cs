/*
 * Keeps one KolayBi settings row for each company. Read loads the row, and locks it when called
 * inside a transaction. View builds the object sent to the client, which shows only whether an API
 * key exists. Key decrypts the stored key with a protector specific to the company. Save runs in a
 * serializable transaction: it rereads the locked row, rejects a stale version, and merges the
 * listed fields over the current values. It then encrypts any new key, validates against the table
 * schema, writes, logs, rereads and commits.
 */
using Microsoft.AspNetCore.DataProtection;

namespace Allevik.Platform.Server;

/// <summary>
/// A null ModifiedFields means every field counts as modified. ClearApiKey has effect only when
/// "apiKey" is modified.
/// </summary>
internal sealed record KolayBiParameterSave(string Scope, string Version, string Address, string Channel, string ApiKey, string Depot, bool CreateMaterials, bool ClearApiKey = false, string[]? ModifiedFields = null);

internal sealed class KolayBiParameters(Microsoft.Data.SqlClient.SqlConnection db, IntegrationImportContext context, int timeout, Microsoft.AspNetCore.DataProtection.IDataProtector protector)
{
    internal async Task<Dictionary<string, object?>> Read(CancellationToken ct, Microsoft.Data.SqlClient.SqlTransaction? t = null)
    {
        try
        {
            // The lock hints are added only inside a transaction, so the row, or its absence,
            // stays locked until commit. More than one row for a company makes SingleOrDefault
            // throw, and no row yields an empty dictionary.
            var rows = await SqlRowReader.Read(db, t, "SELECT * FROM dbo.KolayBiEntegrasyonParametreleri" + (t == null ? "" : " WITH(UPDLOCK,HOLDLOCK)") + " WHERE SirketKodu=@company", timeout, ct, ("@company", context.Company));
            return rows.SingleOrDefault() ?? [];
        }
        catch (Microsoft.Data.SqlClient.SqlException exception) when (exception.Number is 207 or 208)
        {
            // SQL Server errors 207 (invalid column) and 208 (invalid object name) mean the schema
            // is out of date.
            throw new Allevik.Platform.Application.CardRuleException("Veritabanı güncelleme çalıştırınız.", 409, null);
        }
    }

    internal static object View(Dictionary<string, object?> r, string scope)
    {
        var version = CashCardStore.Version(r);
        var address = OrderImportService.Text(r, "ServisAdresi");
        var channel = OrderImportService.Text(r, "Kanal");
        var depot = OrderImportService.Text(r, "DepoKodu");
        // Anything other than a stored bool false, including a missing value, reports
        // CreateMaterials as true.
        return new { Scope = scope, Version = version, Address = address, Channel = channel, Depot = depot, CreateMaterials = r.GetValueOrDefault("MalzemeAc") is not bool v || v, HasApiKey = OrderImportService.Text(r, "ApiAnahtari") != "" };
    }

    internal string Key(Dictionary<string, object?> row)
    {
        string protectedKey = OrderImportService.Text(row, "ApiAnahtari");
        if (protectedKey == "") return "";
        // The protector purpose is the company code, so a key protected under one company cannot
        // be unprotected under another.
        try { return protector.CreateProtector(context.Company).Unprotect(protectedKey); }
        catch (System.Security.Cryptography.CryptographicException)
        { throw new Allevik.Platform.Application.CardRuleException("KolayBi API anahtarı çözülemedi. Şirket tanımından anahtarı yeniden girin.", 409, null); }
    }

    internal async Task<object> Save(KolayBiParameterSave input, CancellationToken ct, Func<CancellationToken, Task> revalidate)
    {
        if (input.Scope != context.Scope) throw new Allevik.Platform.Application.CardRuleException("Şirket/kullanıcı değişti. Tanımı yeniden açın.", 409, null);
        // Only the five known names are allowed, at most five entries, and this is checked before
        // the transaction opens.
        if (input.ModifiedFields?.Length > 5 || input.ModifiedFields?.Any(f => f is not ("address" or "channel" or "apiKey" or "depot" or "createMaterials")) == true)
            throw new ArgumentException("KolayBi değiştirilen alan listesi geçersiz.");
        Dictionary<string, object?> current;
        // Optimistic stamp plus strict fields catch lost updates; the transaction serializes this single-instant settings row.
        var t = (Microsoft.Data.SqlClient.SqlTransaction)await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            current = await Read(ct, t);
            // The version is compared against the row read under lock, so a concurrent save
            // between opening and saving is refused.
            if (input.Version != CashCardStore.Version(current)) throw new Allevik.Platform.Application.CardRuleException("KolayBi tanımı değişti. Yeniden açın.", 409, null);
            object? address = Field("address", "ServisAdresi", input.Address, 2000), channel = Field("channel", "Kanal", input.Channel, 200);
            // The address is normalized only when it changed and is non-empty, and the channel is
            // checked only when it changed, so stored values are never re-checked.
            if (address is string addressText && addressText != OrderImportService.Text(current, "ServisAdresi") && addressText != "") address = KolayBiClient.Address(addressText);
            if (channel is string channelText && channelText != OrderImportService.Text(current, "Kanal") && channelText.Any(char.IsControl))
                throw new ArgumentException("KolayBi kanal tanımı geçersiz.");
            object? key = current.GetValueOrDefault("ApiAnahtari", "");
            // Blank or whitespace input keeps the existing protected key. A new key is trimmed
            // before it is protected.
            if (Modified("apiKey")) { if (input.ApiKey?.Length > 10000) throw new ArgumentException("KolayBi API anahtarı çok uzun."); if (input.ClearApiKey) key = ""; else if (!string.IsNullOrWhiteSpace(input.ApiKey)) key = protector.CreateProtector(context.Company).Protect(input.ApiKey.Trim()); }
            var values = new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["ServisAdresi"] = address, ["Kanal"] = channel, ["ApiAnahtari"] = key, ["DepoKodu"] = Field("depot", "DepoKodu", input.Depot, 100), ["MalzemeAc"] = Modified("createMaterials") ? input.CreateMaterials : current.GetValueOrDefault("MalzemeAc", true) };
            var schema = await SqlRecordSchema.Read(db, t, "KolayBiEntegrasyonParametreleri", timeout, ct);
            // An id of 0 means no row exists yet, so the write inserts and the log records an
            // addition.
            var id = OrderImportService.Int(current, "Id"); SqlRecordSchema.Validate(schema, values, id == 0); var added = id == 0;
            await revalidate(ct);
            id = await SqlRecordWriter.Write(db, t, "KolayBiEntegrasyonParametreleri", "Id", id, values, timeout, ct);
            await ErpBusinessLog.Write(db, t, timeout, context.Company, context.UserId, context.LoginName, 0, 0, id, "KolayBi şirket tanımı", added, ct);
            var result = await Read(ct, t); if (result.Count == 0) throw new Allevik.Platform.Application.CardRuleException("KolayBi şirket tanımı kaydedilemedi.", 409, null);
            // The view is built before commit. If anything throws, Dispose runs without a commit
            // and rolls the transaction back.
            var view = View(result, context.Scope); await revalidate(ct); await t.CommitAsync(ct); return view;
        }
        finally { t.Dispose(); }

        bool Modified(string name) => input.ModifiedFields == null || input.ModifiedFields.Contains(name);
        // The incoming text is compared before trimming, so " abc" against a stored "abc" counts
        // as a change and stores "abc". A null value, or one over the length limit, throws.
        object? Field(string name, string column, string? incoming, int length) => !Modified(name) || incoming == OrderImportService.Text(current, column) ? current.GetValueOrDefault(column, "") : incoming is null || incoming.Length > length ? throw new ArgumentException("KolayBi bağlantı alanlarının uzunluğunu kontrol edin.") : incoming.Trim();
    }
}

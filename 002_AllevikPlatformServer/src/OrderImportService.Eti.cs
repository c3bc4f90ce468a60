using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The Eti Esgo import choices kept per company, with the version the parameter screen saves
/// against. The caller (IntegrationService.EtiAccess) has already checked the rights.
/// </summary>
internal sealed partial class OrderImportService
{
    // The table and column names are a guess: nothing in the checkout names them. They follow the
    // other integrations' company rows (EntegrasyonMayaParametre: ProjeKodu, OndegerAmbarKodu;
    // KolayBiEntegrasyonParametreleri: MalzemeAc).
    const string EtiTable = "EntegrasyonEtiEsgoParametre";

    async Task<Dictionary<string, object?>> EtiRow(SqlConnection db, SqlTransaction? t, CancellationToken ct)
    {
        try
        {
            var rows = await SqlRowReader.Read(db, t, "SELECT * FROM dbo." + EtiTable + (t == null ? "" : " WITH(UPDLOCK,HOLDLOCK)") + " WHERE SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
            // No row yet reads as empty options; the first save inserts it.
            return rows.SingleOrDefault() ?? [];
        }
        catch (SqlException exception) when (exception.Number is 207 or 208)
        {
            throw new CardRuleException("Veritabanı güncelleme çalıştırınız.", 409, null);
        }
    }

    static object EtiView(Dictionary<string, object?> r) => new
    {
        Version = CashCardStore.Version(r),
        Options = new EtiEsgoOptions(Text(r, "ProjeKodu"), Text(r, "OndegerAmbarKodu"), r.GetValueOrDefault("OndegerPos") is true,
            r.GetValueOrDefault("CariAc") is true, r.GetValueOrDefault("MalzemeAc") is true, r.GetValueOrDefault("OdemeSekliAc") is true)
    };

    internal async Task<object> EtiSettings(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return EtiView(await EtiRow(db, null, ct));
    }

    internal async Task<object> SaveEtiSettings(EtiSettingsSave input, CancellationToken ct, Func<CancellationToken, Task> revalidate)
    {
        var o = input?.Options;
        if (input?.Version == null || o?.Project == null || o.Depot == null || o.Project.Length > 100 || o.Depot.Length > 100)
            throw new ArgumentException("Eti aktarım seçenekleri geçersiz.");
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        using var t = (SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var current = await EtiRow(db, t, ct);
        if (input.Version != CashCardStore.Version(current)) throw new CardRuleException("Eti Esgo parametreleri değişti. Yeniden açın.", 409, null);
        var values = new Dictionary<string, object?>
        {
            ["SirketKodu"] = menu.SirketNo, ["ProjeKodu"] = o.Project.Trim(), ["OndegerAmbarKodu"] = o.Depot.Trim(),
            ["OndegerPos"] = o.DefaultPos, ["CariAc"] = o.CreateCustomers, ["MalzemeAc"] = o.CreateMaterials, ["OdemeSekliAc"] = o.CreatePaymentTerms
        };
        var id = Int(current, "Id");
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, t, EtiTable, settings.CommandTimeoutSeconds, ct), values, id == 0);
        // A right or scope revoked since the screen opened aborts before anything is written.
        await revalidate(ct);
        id = await SqlRecordWriter.Write(db, t, EtiTable, "Id", id, values, settings.CommandTimeoutSeconds, ct);
        await ErpBusinessLog.Write(db, t, settings.CommandTimeoutSeconds, menu.SirketNo!, user.Id, user.UserName, 0, 0, id, "Eti Esgo parametreleri", current.Count == 0, ct);
        var view = EtiView(await EtiRow(db, t, ct));
        await t.CommitAsync(ct);
        return view;
    }
}

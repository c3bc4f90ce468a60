using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Accounting vouchers (muhasebe fişleri) of the signed-in company: the user's context under an
/// accounting program, a voucher opened whole, and the rows of its print.
/// </summary>
internal sealed partial class AccountingVoucherService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>The accounting voucher screen's program.</summary>
    internal const string VoucherProgram = "13-2-1";

    /// <summary>
    /// The user must use the company and hold the permission (Oku, Ekle, Duzenle, Cikar) on the
    /// program. Hidden documents are open to admins and to users with the hidden-document right.
    /// Demo mode (no database, or Platform:ForceDemo) has no accounting records.
    /// </summary>
    internal async Task<AccountingVoucherContext> Context(string program, string permission, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda muhasebe kayıtları kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, permission, ct, program)) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var flags = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return new(new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access), user.Admin, user.Admin || flags.GetValueOrDefault("GizliBelgeKullanimi") is true);
    }

    /// <summary>The accounting transfer screens run under the voucher program.</summary>
    internal Task<AccountingVoucherContext> TransferAccess(string mode, string permission, CancellationToken ct)
        => string.IsNullOrWhiteSpace(mode) ? throw new ArgumentException("Aktarım türü seçin.") : Context(VoucherProgram, permission, ct);

    /// <summary>The income statement (Gelir Tablosu) runs under its own program.</summary>
    internal Task<AccountingVoucherContext> IncomeContext(string operation, CancellationToken ct) => Context("13-1-5", operation, ct);

    /// <summary>
    /// The voucher with its lines and a version of both. forEdit opens it to look at (inspect,
    /// print) and needs only the read right; otherwise an existing voucher needs the edit right and
    /// id 0 opens an empty new one. needsAdmin (a copy) is for admins and needs the add right; the
    /// copy comes back as a new voucher.
    /// </summary>
    internal async Task<object> Open(int id, bool forEdit, bool needsAdmin, CancellationToken ct)
    {
        if (id < 0 || id == 0 && (forEdit || needsAdmin) || forEdit && needsAdmin) throw new ArgumentException("Fiş açılış modu geçersiz.");
        var context = await Context(VoucherProgram, forEdit ? "Oku" : needsAdmin || id == 0 ? "Ekle" : "Duzenle", ct);
        if (needsAdmin && !context.Admin) throw new ErpAccessDeniedException();
        if (id == 0) return new { id, context.Scope, version = AccountingVoucherStore.Version(new { }), header = (object?)null, lines = Array.Empty<object>() };
        var (header, lines) = await Read(context, id, ct);
        // A copy saves as a new voucher, so it carries the new voucher's version.
        var version = needsAdmin ? AccountingVoucherStore.Version(new { }) : AccountingVoucherStore.Version(new { context.Scope, header, lines });
        return new { id = needsAdmin ? 0 : id, context.Scope, version, header = AccountingVoucherStore.Exact(header), lines = lines.Select(AccountingVoucherStore.Exact).ToList(),
            editable = !forEdit && AccountingVoucherRules.Types.ContainsKey(Convert.ToInt32(header.GetValueOrDefault("Turu") ?? 0)) };
    }

    /// <summary>
    /// One row per voucher line with the voucher's header fields and the line's account, read
    /// under the print's program.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> PrintRows(int id, CancellationToken ct, string program)
    {
        if (id < 1) throw new ArgumentException("Muhasebe fişi seçin.");
        var context = await Context(program, "Oku", ct);
        var (header, lines) = await Read(context, id, ct);
        return lines.Select(line => new Dictionary<string, object?>(line)
        {
            ["FisNo"] = header.GetValueOrDefault("No"), ["FisTarihi"] = header.GetValueOrDefault("Tarih"), ["YevmiyeNo"] = header.GetValueOrDefault("YevmiyeNo"),
            ["FisTuru"] = header.GetValueOrDefault("Turu"), ["FisAciklama"] = header.GetValueOrDefault("Aciklama"),
            ["FisTuruAdi"] = AccountingVoucherRules.Types.GetValueOrDefault(Convert.ToInt32(header.GetValueOrDefault("Turu") ?? 0))
        }).ToList();
    }

    /// <summary>
    /// A missing voucher, one of another company and one whose header or any line the user may
    /// not see all give access denied, so no partial voucher is returned.
    /// </summary>
    async Task<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines)> Read(AccountingVoucherContext context, int id, CancellationToken ct)
    {
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var header = (await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo.MuhasebeFisleri WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Company))).SingleOrDefault();
        if (header is null || !context.Visible(header)) throw new ErpAccessDeniedException();
        var lines = await SqlRowReader.Read(connection, tx, "SELECT d.*,p.Kod HesapKodu,p.Adi HesapAdi FROM dbo.MuhasebeFisDetaylari d LEFT JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu WHERE d.FisId=@id ORDER BY d.Id", settings.CommandTimeoutSeconds, ct, ("@id", id));
        if (lines.Any(l => Convert.ToString(l.GetValueOrDefault("SirketKodu")) != context.Company || !context.Visible(l))) throw new ErpAccessDeniedException();
        await tx.CommitAsync(ct);
        return (header, lines);
    }
}

using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The invoices (dbo.Belgeler, lines dbo.BelgeDetaylari) and dispatches (dbo.MalzemeFisleri, lines
/// dbo.BelgeDetaylari by IrsaliyeId) of the current company, as the order conversion, the prints
/// and the service contracts use them. Every document read checks the user's right on the
/// document's program ("2-2-1"/"3-2-1" for invoices, "2-2-2"/"3-2-2" for dispatches), its kind and
/// its department and authority code; anything else reads as access denied. A hidden document
/// (GizliBelge) is read only by admins and users with GizliBelgeKullanimi.
/// </summary>
internal sealed partial class InvoiceEditorService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    IConfiguration configuration)
{
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    void DemandLive()
    {
        if (Demo) throw new CardRuleException("Örnek ortamda fatura ve irsaliye verisi bulunmuyor.", 409);
    }

    static string InvoiceProgram(string kind) => kind switch
    {
        "sales" => "2-2-1",
        "purchases" => "3-2-1",
        _ => throw new ArgumentException("Fatura türü geçersiz.")
    };

    static bool InvoiceType(string kind, int type) => kind == "sales" ? InvoiceDocumentTypes.Sales(type) : InvoiceDocumentTypes.Purchases(type);

    static bool DispatchType(string kind, int type) =>
        DispatchDocumentTypes.Types(kind, false, false).Contains(type) || DispatchDocumentTypes.Types(kind, true, true).Contains(type);

    static string S(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";

    static decimal N(Dictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) is { } value and not DBNull ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0m;

    Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);

    /// <summary>The user's right on program, the records they may see there and their user options row.</summary>
    async Task<InvoiceAccess> Authorize(string program, string permission, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici?.Id ?? 0, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CustomerPermission(user, permission, ct, program)) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = (await Rows(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", user.Id))).Single();
        return new(user, access, options);
    }

    static void Scope(Dictionary<string, object?> header, InvoiceAccess access)
    {
        var rights = access.Access;
        if (!rights.Unrestricted && ((S(header, "BolumKodu") != "" && !rights.Departments.Contains(S(header, "BolumKodu"))) ||
            (S(header, "YetkiKodu") != "" && !rights.Codes.Contains(S(header, "YetkiKodu")))))
            throw new ErpAccessDeniedException();
        if (header.GetValueOrDefault("GizliBelge") is true && !access.User.Admin && access.Options.GetValueOrDefault("GizliBelgeKullanimi") is not true)
            throw new ErpAccessDeniedException();
    }

    async Task<Dictionary<string, object?>> InvoiceHeader(SqlConnection c, SqlTransaction? t, string kind, int id, InvoiceAccess access, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Fatura seçin.");
        var header = (await Rows(c, t, "SELECT * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company", ct,
            ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!InvoiceType(kind, (int)N(header, "Turu"))) throw new ErpAccessDeniedException();
        Scope(header, access);
        return header;
    }

    async Task<Dictionary<string, object?>> DispatchHeader(SqlConnection c, SqlTransaction? t, string kind, int id, InvoiceAccess access, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("İrsaliye seçin.");
        var header = (await Rows(c, t, "SELECT * FROM dbo.MalzemeFisleri WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct,
            ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!DispatchType(kind, (int)N(header, "Turu"))) throw new ErpAccessDeniedException();
        Scope(header, access);
        return header;
    }

    /// <summary>The invoice's header and its lines with their material codes and names, as the invoice print reads them.</summary>
    internal async Task<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines)> InvoicePrintRecord(SqlConnection c, SqlTransaction t,
        string kind, int id, CancellationToken ct)
    {
        DemandLive();
        var access = await Authorize(InvoiceProgram(kind), "Oku", ct);
        var header = await InvoiceHeader(c, t, kind, id, access, ct);
        var lines = await Rows(c, t, "SELECT d.*,m.Kodu MalzemeKodu,m.Adi MalzemeAdi FROM dbo.BelgeDetaylari d WITH(HOLDLOCK) " +
            "LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu " +
            "WHERE d.BelgeId=@id AND d.Turu=@type AND d.SirketKodu=@company ORDER BY d.ID", ct,
            ("@id", id), ("@type", header["Turu"]), ("@company", menu.SirketNo));
        return (header, lines);
    }

    internal async Task InvoicePrintAccess(string kind, int id, CancellationToken ct)
    {
        DemandLive();
        var access = await Authorize(InvoiceProgram(kind), "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await InvoiceHeader(c, null, kind, id, access, ct);
    }

    /// <summary>The dispatch's header and its lines with their material codes and names, as the dispatch print reads them.</summary>
    internal async Task<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines)> DispatchPrintRecord(SqlConnection c, SqlTransaction t,
        string kind, int id, CancellationToken ct)
    {
        DemandLive();
        var access = await Authorize(DispatchDocumentTypes.Program(kind), "Oku", ct);
        var header = await DispatchHeader(c, t, kind, id, access, ct);
        var lines = await Rows(c, t, "SELECT d.*,m.Kodu MalzemeKodu,m.Adi MalzemeAdi FROM dbo.BelgeDetaylari d WITH(HOLDLOCK) " +
            "LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu " +
            "WHERE d.IrsaliyeId=@id AND d.SirketKodu=@company ORDER BY d.ID", ct, ("@id", id), ("@company", menu.SirketNo));
        return (header, lines);
    }

    internal async Task DispatchPrintAccess(string kind, int id, CancellationToken ct)
    {
        DemandLive();
        var access = await Authorize(DispatchDocumentTypes.Program(kind), "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await DispatchHeader(c, null, kind, id, access, ct);
    }

    /// <summary>
    /// The accounting vouchers (Belgeler.MuhasebeFisId) of up to 1,000 selected invoices of the
    /// kind; every invoice must be one the user may read.
    /// </summary>
    internal async Task<InvoiceAccountingPrintSelection> AccountingPrintSelection(string kind, int[] ids, CancellationToken ct)
    {
        if (ids is null || ids.Length is 0 or > 1000 || ids.Any(id => id <= 0)) throw new ArgumentException("Fatura seçimi geçersiz.");
        DemandLive();
        var access = await Authorize(InvoiceProgram(kind), "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var vouchers = new List<int>();
        foreach (var id in ids.Distinct())
        {
            var header = await InvoiceHeader(c, null, kind, id, access, ct);
            if (N(header, "MuhasebeFisId") > 0) vouchers.Add((int)N(header, "MuhasebeFisId"));
        }
        return new(vouchers.Distinct().ToArray());
    }

    /// <summary>
    /// The program an invoice print is checked under when the invoice's type has its own: a
    /// purchase return (Turu 2) prints under "3-2-5", a receipt (Turu 5, 10) under its receipt
    /// mode's program. Null for every other type, which then prints under the report's program. An invoice of another company reads as access denied.
    /// </summary>
    internal async Task<string?> ProfessionalPrintProgram(int id, CancellationToken ct)
    {
        DemandLive();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var row = (await Rows(c, null, "SELECT Turu FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company", ct,
            ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var type = (int)N(row, "Turu");
        return type == 2 ? "3-2-5" : type is 5 or 10 ? ProfessionalReceiptMode.Get(type).Program : null;
    }

    /// <summary>
    /// The number templates an invoice of type for customer may take in department: e-invoice
    /// templates (module 16, 1 e-fatura / 2 e-arşiv) for outgoing documents of an e-invoice or
    /// e-archive customer, else the invoice templates of the type (module 3).
    /// </summary>
    internal async Task<object> NumberContext(string kind, int type, int customer, string department, CancellationToken ct)
    {
        if (!InvoiceType(kind, type) || customer < 0 || department is null || department.Length > 100)
            throw new ArgumentException("Fatura numara bağlamı geçersiz.");
        DemandLive();
        var access = await Authorize(InvoiceProgram(kind), "Ekle", ct);
        if (!access.Access.Unrestricted && !access.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var module = 3;
        var operation = type;
        if (customer > 0 && kind == "sales")
        {
            var card = (await Rows(c, null, "SELECT Efatura,VergiNo,TckNo FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct,
                ("@id", customer), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            var company = (await Rows(c, null, "SELECT EarsivKullanicisi FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", menu.AktifSirket!.Id))).SingleOrDefault();
            if (card.GetValueOrDefault("Efatura") is true) (module, operation) = (16, 1);
            else if (company?.GetValueOrDefault("EarsivKullanicisi") is true && (S(card, "VergiNo") != "" || S(card, "TckNo") != "")) (module, operation) = (16, 2);
        }
        var options = await ErpNumbering.Read(c, null, new ErpNumberScope(menu.SirketNo!, access.User.Id, department, module, operation), ct);
        return new { module, operation, options, suggestions = module == 16 ? await Suggestions(c, options, false, access.User.Id, ct) : [] };
    }

    /// <summary>The number templates of a dispatch of type in department (module 4).</summary>
    internal async Task<object> DispatchNumbering(string kind, int type, int customer, string department, CancellationToken ct)
    {
        if (!DispatchType(kind, type) || customer < 0 || department is null || department.Length > 100)
            throw new ArgumentException("İrsaliye numara bağlamı geçersiz.");
        DemandLive();
        var access = await Authorize(DispatchDocumentTypes.Program(kind), "Ekle", ct);
        if (!access.Access.Unrestricted && !access.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var options = await ErpNumbering.Read(c, null, new ErpNumberScope(menu.SirketNo!, access.User.Id, department, 4, type), ct);
        // A sales dispatch to an e-dispatch customer is an e-dispatch.
        var electronic = customer > 0 && kind == "sales" && (await Rows(c, null, "SELECT EIrsaliye FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct,
            ("@id", customer), ("@company", menu.SirketNo))).SingleOrDefault()?.GetValueOrDefault("EIrsaliye") is true;
        return new { module = 4, operation = type, options, suggestions = electronic ? await Suggestions(c, options, true, access.User.Id, ct) : [] };
    }

    /// <summary>
    /// The number after the last e-document of the option's series: the template's prefix and the
    /// stored counter plus one, at the stored number's length (ErpNumberPattern). Null when the
    /// series has no e-document or its last number is not the prefix followed by digits.
    /// </summary>
    internal static string? NextElectronicNumber(ErpNumberOption option, InvoiceSeriesLast? last)
    {
        if (last is null || option.Prefix == "" || !last.Number.StartsWith(option.Prefix, StringComparison.Ordinal)
            || !int.TryParse(last.Number.AsSpan(option.Prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var counter)) return null;
        try { return ErpNumberPattern.Next(option.Prefix, counter, last.Number.Length); } catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// For each template, the next e-document number of its 3-character series as the stored
    /// e-invoices/e-archives (or e-dispatches) give it; where the template's number differs, the
    /// request's audit line records the warning.
    /// </summary>
    async Task<object[]> Suggestions(SqlConnection c, ErpNumberOption[] options, bool dispatch, int user, CancellationToken ct)
    {
        var result = new List<object>();
        foreach (var option in options.Where(o => o.Preview.Length >= 3))
        {
            var last = dispatch
                ? await InvoiceNumberSuggestionStore.ReadDispatch(c, menu.SirketNo!, option.Preview[..3], settings.CommandTimeoutSeconds, ct)
                : await InvoiceNumberSuggestionStore.Read(c, menu.SirketNo!, option.Preview[..3], settings.CommandTimeoutSeconds, ct);
            if (NextElectronicNumber(option, last) is not { } next) continue;
            if (next != option.Preview)
            {
                var message = $"{option.Name} şablonu {option.Preview} veriyor; seride son e-belge {last!.Number}, sıradaki {next}.";
                if (dispatch) WebAppAudit.RecordDispatchNumberWarning(menu.SirketNo!, user, last.Id, next, message);
                else WebAppAudit.RecordDocumentWarning("E-Fatura numarası", message);
            }
            result.Add(new { template = option.Id, option.Mode, number = next, last = last!.Number, matches = next == option.Preview });
        }
        return result.ToArray();
    }
}

/// <summary>The signed-in user, the records they may see under a program and their user options row.</summary>
internal sealed record InvoiceAccess(ErpIdentity User, CustomerAccess Access, Dictionary<string, object?> Options);

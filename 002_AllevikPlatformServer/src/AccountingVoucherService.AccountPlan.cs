/*
 * Lists, saves and deletes the company's accounts, each under its own right of the plan program.
 * The list gives every row a version derived from the scope, id, code and name. Save and delete
 * recompute that version under an update lock and answer 409 when it differs. Each write runs in
 * one serializable transaction together with its business log entry, and commits only after every
 * check has passed.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class AccountingVoucherService
{
    /// <summary>The account plan screen's program.</summary>
    internal const string PlanProgram = "13-1-1";

    /// <summary>The company's accounts (at most 20,000) with a leaf flag and each account's version.</summary>
    internal async Task<object> AccountPlan(string? search, CancellationToken ct)
    {
        // A long search is refused before any right check or query.
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var context = await Context(PlanProgram, "Oku", ct);
        using var connection = await Company(ct);
        // TOP(20001) reads one row past the limit, so an overflow can be told apart from exactly
        // 20,000 accounts. An empty search matches everything; otherwise it is a substring of the
        // code or the name.
        var rows = await SqlRowReader.Read(connection, null, "SELECT TOP(20001) r.Id,r.Kod,r.Adi,CAST(CASE WHEN " + SqlCardCodeLookup.AccountingLeaf("r") + " THEN 1 ELSE 0 END AS bit) AltHesap FROM dbo.MuhasebeHesapPlani r WHERE r.SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,r.Kod)>0 OR CHARINDEX(@search,r.Adi)>0) ORDER BY r.Kod,r.Id",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@search", search ?? ""));
        if (rows.Count > 20000) throw new CardRuleException("Hesap planı 20.000 hesabı aşıyor; aramayı daraltın.", 409);
        // This version must come back on save and delete. It changes when the code or name
        // changes, or when the user or company in the scope does.
        foreach (var row in rows) row["Version"] = AccountingVoucherStore.Version(new { context.Scope, Id = row["Id"], Kod = row["Kod"], Adi = row["Adi"] });
        var user = menu.AktifKullanici;
        // Returns the current user's add, update and delete rights for the plan program with the
        // rows; the read right was already required above.
        return new { rows, context.Scope, access = new { add = await identities.CustomerPermission(user, "Ekle", ct, PlanProgram), update = await identities.CustomerPermission(user, "Duzenle", ct, PlanProgram), delete = await identities.CustomerPermission(user, "Cikar", ct, PlanProgram) } };
    }

    /// <summary>
    /// Codes are unique in the company and a sub account's upper code (100 for 100.01) must
    /// exist. The code of an account with voucher lines stays as it is.
    /// </summary>
    internal async Task<int> AccountPlanSave(AccountPlanSave input, CancellationToken ct)
    {
        // A null code becomes empty and fails the length check; the trimmed code is what gets
        // checked and stored.
        var code = (input.Code ?? "").Trim();
        // Dots separate levels, so "100.01" passes while ".100", "100." and "100..1" fail. The
        // name needs non-blank text of at most 200 characters.
        if (input.Id < 0 || code.Length is 0 or > 50 || code.StartsWith('.') || code.EndsWith('.') || code.Contains("..") || string.IsNullOrWhiteSpace(input.Name) || input.Name.Length > 200)
            throw new ArgumentException("Hesap kodu ve adı girin.");
        // Id 0 needs the add right, and a positive id needs the update right.
        var context = await Context(PlanProgram, input.Id == 0 ? "Ekle" : "Duzenle", ct);
        // The scope ties the request to the user and company the list was opened under.
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti; ekranı yeniden açın.", 409);
        using var connection = await Company(ct);
        // Serializable isolation with the range locks below keeps another save from taking the
        // same code or removing the parent between these checks and the write.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        Task<List<Dictionary<string, object?>>> Rows(string sql, params (string, object?)[] values) => SqlRowReader.Read(connection, tx, sql, settings.CommandTimeoutSeconds, ct, values.Prepend(("@company", context.Company)).ToArray());
        if (input.Id > 0)
        {
            // An id that is not in this company is denied the same way as a missing one.
            var old = (await Rows("SELECT Id,Kod,Adi FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ("@id", input.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (input.Version != AccountingVoucherStore.Version(new { context.Scope, Id = old["Id"], Kod = old["Kod"], Adi = old["Adi"] })) throw new CardRuleException("Hesap değişti. Listeyi yenileyin.", 409);
            // Only a change of code is blocked for an account that has voucher lines; renaming it
            // is allowed.
            if (Convert.ToString(old["Kod"]) != code && (await Rows("SELECT TOP(1) Id FROM dbo.MuhasebeFisDetaylari WITH(HOLDLOCK) WHERE HesapId=@id AND SirketKodu=@company", ("@id", input.Id))).Count > 0)
                throw new CardRuleException("Hareketi olan hesabın kodu değiştirilemez.", 409);
        }
        // Id<>@id lets an update keep its own code. For an add, @id is 0, so every row holding the
        // code counts.
        if ((await Rows("SELECT Id FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code AND Id<>@id", ("@code", code), ("@id", input.Id))).Count > 0) throw new CardRuleException("Bu kodda hesap var.", 409);
        // The upper code is everything before the last dot: for 100.01.5 it is 100.01, which must
        // match exactly one row. A code with no dot needs no upper account.
        if (code.LastIndexOf('.') is var dot and > 0 && (await Rows("SELECT Id FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kod=@parent", ("@parent", code[..dot]))).Count != 1)
            throw new ArgumentException("Üst hesap bulunamadı: " + code[..dot]);
        // The name is stored trimmed, like the code.
        var id = await Write(connection, tx, "MuhasebeHesapPlani", input.Id, new() { ["SirketKodu"] = context.Company, ["Kod"] = code, ["Adi"] = input.Name.Trim() }, ct);
        await ErpBusinessLog.Write(connection, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, Module, 0, id, "Hesap planı " + (input.Id == 0 ? "eklendi" : "değiştirildi"), input.Id == 0, ct, details: ErpBusinessLog.Card(code, input.Name.Trim()));
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>An account with sub accounts or voucher lines can't be deleted.</summary>
    internal async Task<object> AccountPlanDelete(AccountPlanSave input, CancellationToken ct)
    {
        // Only the delete right is checked; Id and Code are not validated, so an id that finds no
        // row in this company is denied at the lookup.
        var context = await Context(PlanProgram, "Cikar", ct);
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti; ekranı yeniden açın.", 409);
        using var connection = await Company(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        Task<List<Dictionary<string, object?>>> Rows(string sql, params (string, object?)[] values) => SqlRowReader.Read(connection, tx, sql, settings.CommandTimeoutSeconds, ct, values.Prepend(("@company", context.Company)).ToArray());
        var old = (await Rows("SELECT Id,Kod,Adi FROM dbo.MuhasebeHesapPlani WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ("@id", input.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (input.Version != AccountingVoucherStore.Version(new { context.Scope, Id = old["Id"], Kod = old["Kod"], Adi = old["Adi"] })) throw new CardRuleException("Hesap değişti. Listeyi yenileyin.", 409);
        // An account is refused if it has any voucher line or any code beneath it, since "100"
        // covers every code that starts with "100.".
        if ((await Rows("SELECT TOP(1) Id FROM dbo.MuhasebeFisDetaylari WITH(HOLDLOCK) WHERE HesapId=@id AND SirketKodu=@company", ("@id", input.Id))).Count > 0
            || (await Rows("SELECT TOP(1) Id FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kod LIKE @code+N'.%'", ("@code", old["Kod"]))).Count > 0)
            throw new CardRuleException("Alt hesabı veya hareketi olan hesap silinemez.", 409);
        await Rows("DELETE dbo.MuhasebeHesapPlani WHERE Id=@id AND SirketKodu=@company", ("@id", input.Id));
        // The entry records the code and name read before the delete.
        await ErpBusinessLog.Write(connection, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, Module, 0, input.Id, "Hesap planı silindi", false, ct, true, details: ErpBusinessLog.Card(old["Kod"], old["Adi"]));
        await tx.CommitAsync(ct);
        return new { ok = true };
    }
}

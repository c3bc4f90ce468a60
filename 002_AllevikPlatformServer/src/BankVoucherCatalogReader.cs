/*
 * Builds the option lists and settings for the bank voucher editor. Five company-scoped queries
 * run one after another on the caller's connection. The account rows are then cut down to those
 * whose authority code and department the context allows, and the department list is cut down the
 * same way. The results are combined with the writable voucher modes and the context's flags into
 * one anonymous object, ready for serialisation.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The choices of the bank voucher editor: voucher types, the user's bank accounts and
/// departments, currencies, active projects and salespeople, and the user's voucher settings.
/// </summary>
internal static class BankVoucherCatalogReader
{
    internal static async Task<object> Read(SqlConnection connection, BankVoucherContext context, int timeout, CancellationToken ct)
    {
        // Every query binds @company to the context's company, runs outside any transaction, and
        // shares the caller's timeout and cancellation token.
        Task<List<Dictionary<string, object?>>> Rows(string sql) => SqlRowReader.Read(connection, null, sql, timeout, ct, ("@company", context.Bank.Company));
        // An account whose Aktif is NULL counts as active. YetkiKodu and BolumKodu are read only
        // for the permission filter and are not copied into the returned accounts.
        var accounts = await Rows("SELECT ID id,HesapKodu code,HesapAdi name,BankaId bankId,DovizTuru currencyId,YetkiKodu,BolumKodu FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY HesapKodu,ID");
        var departments = await Rows("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu");
        // Currencies are not filtered by company. The @company parameter is still bound but is
        // unused here.
        var currencies = await Rows("SELECT DovizTuru id,[MerkezBankasıKodu] code FROM dbo.Dovizturleri ORDER BY DovizTuru");
        // Only projects with Durumu equal to 0 are listed.
        var projects = await Rows("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu,Id");
        var salespeople = await Rows("SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu,PlasiyerId");
        // numberLength is 16 when LimitNumber is set and null otherwise. hiddenDefault comes from
        // DocumentVisibilityRules.Default, using the hidden right, the tri-state flag and the
        // stored default.
        return new
        {
            types = BankVoucherRules.Modes.Where(m => m.Writable),
            accounts = accounts.Where(a => context.Code(a["YetkiKodu"]) && context.Department(a["BolumKodu"])).Select(a => new { id = a["id"], code = a["code"], name = a["name"], bankId = a["bankId"], currencyId = a["currencyId"] }),
            departments = departments.Where(d => context.Department(d["code"])), currencies, projects, salespeople,
            settings = new { context.Scope, context.CanHidden, hiddenDefault = DocumentVisibilityRules.Default(context.CanHidden, context.TriState, context.HiddenDefault), context.ProjectRequired, context.SalespersonRequired,
                context.PurchaseSalespersonRequired, context.SpecialDate, context.AutomaticDescription, context.ClosingPrompt, context.AccountingPrompt, context.PosPermission, numberLength = context.LimitNumber ? 16 : (int?)null }
        };
    }
}

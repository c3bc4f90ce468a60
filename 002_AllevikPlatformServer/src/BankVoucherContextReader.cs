using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Builds a user's bank voucher context from the system database: the user's rights and the
/// company's voucher settings. Settings the database lacks read as off.
/// </summary>
internal static class BankVoucherContextReader
{
    internal static async Task<BankVoucherContext> Read(SqlConnection system, BankContext bank, bool admin, bool posPermission, int timeout, CancellationToken ct)
    {
        // SELECT * so a schema without one of the optional settings still opens the screen.
        var user = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", timeout, ct, ("@id", bank.UserId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", timeout, ct, ("@id", bank.CompanyId), ("@company", bank.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        bool U(string field) => user.GetValueOrDefault(field) is true;
        bool C(string field) => company.GetValueOrDefault(field) is true;
        // Admins hold every user right; the company settings apply to them too.
        return new(bank, admin, admin || U("OnaylanmisKayitlariDegistirebilsin"), admin || U("GizliBelgeKullanimi"), U("GizliBelgeVarsayilan"),
            C("GizliBelgeYapisiFiiliGercekSeklindeOlsun"), C("BankaFisindeProjeKoduZorunlu"), C("SatislardaPlasiyerZorunlu"), C("AlislardaPlasiyerZorunlu"),
            C("BankaHareketlerindeOzelTarih"), C("BankaFisindeOtomatikAciklama"), C("BankaFisindeOzelHesapKapatmaSorsun"), C("BankaFisindeMuhasebelestirmeSorsun"),
            posPermission, C("FisNoOnAltiKarakter"));
    }
}

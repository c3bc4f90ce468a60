/*
 * Maps ERP document type numbers to their display names. Invoice and bank voucher types are passed
 * to InvoicePrintRules and BankRules, while cash and material voucher types are resolved by the
 * switches below.
 */
namespace Allevik.Platform.Application;

/// <summary>
/// The ERP's display names of document types; an unknown type gives "".
/// </summary>
public static class ErpDocumentLabels
{
    public static string Fatura_Turu_SozelGetir(int turu) => InvoicePrintRules.TypeName(turu);

    public static string BankaFisi_Turu_SozelGetir(int turu) => BankRules.TypeName(turu);

    public static string KasaFisi_Turu_SozelGetir(int turu) => turu switch
    {
        1 => "Nakit Tahsilat",
        10 => "Nakit Cari Hesap Ödemesi",
        _ => ""
    };

    public static string MalzemeFisi_Turu_SozelGetir(int turu) => turu switch
    {
        25 => "Sarf Fişi",
        26 => "Üretimden Giriş Fişi",
        27 => "Fire Fişi",
        90 => "Devirden Giriş Fişi",
        _ => ""
    };
}

/*
 * Builds the SELECT list that turns material and barcode rows into fixed-width record fields,
 * mostly zero-padded literals, for an NCR point-of-sale export.
 */
namespace Allevik.Platform.Server;

static class NcrPosColumns
{
    /// <summary>
    /// Aliases m and b must come from the caller's FROM clause. Names and barcodes pass through the
    /// database functions DBO.NCR_TRK and DBO.NCR_TERABARKOD. U2KDV_GRUBU maps rates 0, 1, 10 and
    /// 20 to '01' through '04', and any other rate to '01'; for example, 18 gives '01'.
    /// </summary>
    internal const string Projection =
"SELECT  REF=m.MalzemeId," +
"U1KAYIT_TIPI='1'," +
"U1STOK_EKLE='0',U1STOK_KODU=m.Kodu,U1STOK_KISA_ADI=DBO.NCR_TRK(m.Adi)," +
"U1PLU1_EKLE='0',U1PLU1=DBO.NCR_TERABARKOD(b.Barkod)," +
"U1PLU2_EKLE='0',U1PLU2='00000000000000000000'," +
"U1PLU3_EKLE='0',U1PLU3='00000000000000000000'," +
"U1BAYRAK17='0',U1BAYRAK18='0',U1BAYRAK19='0',U1BAYRAK20='0'," +
"U1U1BAYRAK21='0',U1BAYRAK22='0',U1BAYRAK23='0',U1BAYRAK24='0'," +
"U1GRUP4='0000000000000000',U1GRUP5='0000',U1BOS_ALAN='000000000000000'," +
"U2KAYIT_TIPI2='2',U2STOK_ADI_UZUN=DBO.NCR_TRK(m.Adi)," +
"U2FIYAT1='000000010000',U2FIYAT2='000000020000',U2FIYAT3='000000000000',U2FIYAT4='000000000000'," +
"U2FIYAT_TIP1='00',U2FIYAT_TIP2='00',U2FIYAT_TIP3='00',U2FIYAT_TIP4='00'," +
"U2KDV_BAYRAK1='1',U2KDV_BAYRAK2='1',U2KDV_BAYRAK3='1',U2KDV_BAYRAK4='1'," +
"U2ANA_GRUP='0001',U2SEKTOR='0001',U2REYON='0001'," +
"U2KDV_GRUBU=(CASE WHEN m.Kdv = 0 THEN '01' " +
"     WHEN m.Kdv = 1 THEN '02' " +
"     WHEN m.Kdv = 10 THEN '03' " +
"     WHEN m.Kdv = 20 THEN '04'" +
"ELSE '01' END )," +
"U2OLCU_BR='0',U2BAYRAK1='0',U2BAYRAK2='0',U2BAYRAK3='0',U2BAYRAK4='0'," +
"U2BAYRAK5='0',U2BAYRAK6='0',U2BAYRAK7='0',U2BAYRAK8='0'," +
"U2BAYRAK9='0',U2BAYRAK10='0'," +
"U2VERGI_IADE_CALISAN='0',U2VERGI_IADE_EMEKLI='0'," +
"U2BAYRAK13='0',U2BAYRAK14='0',U2BAYRAK15='0',U2BAYRAK16='0',U2BAYRAK17='0'," +
"U2BOS='00000',U2RAFOMRU='999'";
}

/*
 * Looks up the Pay and Payda pair for a withholding code, preferring the company's own entry over
 * a shared one.
 */
namespace Allevik.Platform.Server;

internal static class SqlInvoiceWithholdingCatalog
{
    internal static async Task<Dictionary<string, object?>?> Read(
        Microsoft.Data.SqlClient.SqlConnection c,
        Microsoft.Data.SqlClient.SqlTransaction? t,
        string company,
        int timeout,
        string code,
        CancellationToken ct)
    {
        // Codes are compared trimmed on both sides. Rows with a null or empty SirketKodu act as
        // fallbacks ranked after the company's row, then by lowest Id; the result is null when
        // nothing matches.
        var rows = await SqlRowReader.Read(
            c,
            t,
            "SELECT TOP(1) Pay,Payda FROM dbo.TevkifatKodlari WHERE LTRIM(RTRIM(Kodu))=@code AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,Id",
            timeout,
            ct,
            ("@code", code.Trim()),
            ("@company", company));
        return rows.FirstOrDefault();
    }
}

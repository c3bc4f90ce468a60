/*
 * Builds the print data for one cheque or note receipt. The filter is checked first, then Access
 * resolves the user's rights for reading. The receipt header and its card lines are read in one
 * serializable transaction on the company connection, and the whole print is refused if any of
 * them falls outside the user's hidden-document or department scope. Each card row is then copied
 * and stamped with the header's number, date, description, total and customer code and name. The
 * rows become the single table of the mode's data set.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class ChequeReceiptService
{
    /// <summary>
    /// The print of one cheque (type 3) or note (type 13) receipt: one row per card on it, with the
    /// receipt's and the card's fields. A receipt of the other kind, of another company or out of
    /// the user's scope gives access denied.
    /// </summary>
    internal async Task<ReportDataSnapshot> Report(ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    {
        if (input.Module != 6 || input.Type is not (3 or 13) || input.DocumentId < 1) throw new ArgumentException("Çek/senet bordrosu seçin.");
        var mode = ReportDataCatalog.Mode(input.Module, input.Type);
        var context = await Access("Oku", ct);
        bool note = input.Type == 13;
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var header = (await SqlRowReader.Read(connection, tx, "SELECT r.*,c.Kodu CariKodu,c.Adi CariAdi FROM dbo.CekSenetBordrolari r LEFT JOIN dbo.Cariler c ON c.CariId=r.CariId AND c.SirketKodu=r.SirketKodu WHERE r.ID=@id AND r.SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct, ("@id", input.DocumentId), ("@company", context.Bank.Company))).SingleOrDefault();
        // A stored Turu above 10 marks a note receipt and a null Turu reads as 0, a cheque. So a
        // type 13 request against a header with Turu 3 gives false != true and is denied.
        if (header is null || !context.Visible(header) || Convert.ToInt32(header.GetValueOrDefault("Turu") ?? 0) > 10 != note) throw new ErpAccessDeniedException();
        // The card table comes only from the note flag. The history rows of this receipt pick the
        // cards, in history Id order.
        var lines = await SqlRowReader.Read(connection, tx, $"SELECT k.*,h.Aciklama HareketAciklama,h.SonrakiDurumu FROM dbo.CekSenetHareketleri h JOIN dbo.{(note ? "Senetler" : "Cekler")} k ON k.Id=h.CekSenetId AND k.SirketKodu=h.SirketKodu WHERE h.BordroId=@id AND h.SirketKodu=@company ORDER BY h.Id",
            settings.CommandTimeoutSeconds, ct, ("@id", input.DocumentId), ("@company", context.Bank.Company));
        // One hidden or out-of-department card denies the whole print; it is not dropped from the
        // rows.
        if (lines.Any(l => !context.Visible(l))) throw new ErpAccessDeniedException();
        await tx.CommitAsync(ct);
        // Each line is copied before the header fields are added, so these keys overwrite any
        // same-named card columns.
        var rows = lines.Select(l => new Dictionary<string, object?>(l)
        {
            ["BordroNo"] = header.GetValueOrDefault("No"), ["BordroTarihi"] = header.GetValueOrDefault("Tarih"), ["BordroAciklama"] = header.GetValueOrDefault("Aciklama"),
            ["BordroTutar"] = header.GetValueOrDefault("Tutar"), ["CariKodu"] = header.GetValueOrDefault("CariKodu"), ["CariAdi"] = header.GetValueOrDefault("CariAdi")
        }).ToList();
        return new(mode.DataSet, mode.Member, mode.ReportClass, [catalog.Table(mode.DataSet, mode.Member, rows)]);
    }
}

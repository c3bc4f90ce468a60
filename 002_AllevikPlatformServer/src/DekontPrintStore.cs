/*
 * Reads and updates one document header and its lines, always filtered by the context's company.
 * Each operation opens a serializable transaction on the shared connection and runs Authorize
 * first, so the header row is locked and access-checked before any other work. Opened then bumps a
 * count and timestamp on the header. Read returns the joined lines as a report snapshot.
 */
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server
{
    internal sealed class DekontPrintStore
    {
        /// <summary>
        /// The connection comes from the caller and must already be open, since BeginTransaction is
        /// called on it directly; timeout is applied to each command.
        /// </summary>
        SqlConnection connection; DekontContext context; int timeout;
        public DekontPrintStore(SqlConnection connection, DekontContext context, int timeout) { this.connection = connection; this.context = context; this.timeout = timeout; }
        /// <summary>
        /// UPDLOCK with HOLDLOCK keeps the header row locked until the transaction ends, so a
        /// concurrent call on the same id waits for the commit.
        /// </summary>
        async Task Authorize(int id, SqlTransaction tx, CancellationToken ct)
        {
            var rows = await SqlRowReader.Read(connection, tx, "SELECT BolumKodu,GizliBelge FROM dbo.DekontFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Turu=1", timeout, ct, ("@id", id), ("@company", context.Company));
            // Throws when no row matches the id, company and Turu=1, when the department check
            // fails, or when the hidden flag is set without CanHidden; && binds tighter than ||,
            // so the last two tests form one clause.
            if (rows.SingleOrDefault() is not { } r || !context.Department(r.GetValueOrDefault("BolumKodu")) || DekontStore.B(r, "GizliBelge") && !context.CanHidden) throw new ErpAccessDeniedException();
        }
        internal async Task Opened(int id, CancellationToken ct)
        {
            using var tx = connection.BeginTransaction(IsolationLevel.Serializable); await Authorize(id, tx, ct);
            // ISNULL treats a null count as 0, so the first open stores 1.
            using var command = new SqlCommand("UPDATE dbo.DekontFisleri SET YazdirlimaSayisi=ISNULL(YazdirlimaSayisi,0)+1,YazdirmaZamani=GETDATE() WHERE Id=@id AND SirketKodu=@company", connection, tx) { CommandTimeout = timeout };
            command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@company", context.Company);
            // If any step throws, the transaction is disposed without a commit, which rolls back
            // the update.
            await command.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct);
        }
        internal async Task<ReportDataSnapshot> Read(int id, CancellationToken ct)
        {
            // The Authorize lock is held while the lines are read, so the header cannot change
            // between the check and the select.
            using var tx = connection.BeginTransaction(IsolationLevel.Serializable); await Authorize(id, tx, ct);
            // A header with no lines yields an empty table. LEFT JOINs keep lines whose item,
            // account or currency is missing, with those columns null. Rows come in line Id order.
            var table = await SqlReportTable.Read(connection, tx, "Table1", @"SELECT f.[Tarih], f.[Aciklama], f.[BelgeNo], f.[GizliBelge], f.[Muhasebelesti], f.[Turu], f.[YazdirlimaSayisi], f.[YazdirmaZamani], f.[EkAciklama], f.[EklemeZamani], f.[EkleyenKullaniciAdiSoyadi], f.[DuzeltenKullaniciAdiSoyadi], f.[DuzeltmeZamani], f.[Durumu], f.[No], f.[BolumKodu], f.[Ozelkod], h.[Id], h.[MalzemeId], h.[KdvOrani], h.[Tutar], h.[KalemKodu], h.[Borc], h.[Alacak], h.[Vade], h.[TurAdi], h.[DovizTuru], h.[DovizTutar], f.Id DekontId, f.Tutar ToplamTutar, h.Aciklama KalemAciklama, h.KalemAciklamasi KalemAdi, h.Turu KalemTuru, h.Tutar KalemTutar, h.DovizKuru KalemDovizKuru, m.[Kodu] [MKodu], m.[Adi] [MAdi], m.[Brm1] [MBrm1], m.[Brm2] [MBrm2], m.[Kdv] [MKdvOrani], m.[Kategorikodu] [MKategori], m.[AltKategorikodu] [MAltKategori], c.[Kodu] [DCariKodu], c.[Adi] [DCariAdi], c.[Adi2] [DCariAdi2], c.[Adres] [DCariAdres], c.[Email] [DCariEmail], c.[Tel1] [DCariTel], c.[Tel2] [DCariTel2], c.[CepTel] [DCariCeptel], c.[VergiNo] [DCariVergiNo], c.[VergiDaire] [DCariVergiDairesi], c.[TckNo] [DCariVergiTck], c.[GrupKodu] [DCariGrubu], d.[MerkezBankasıKodu] DovizTuruYazi FROM dbo.DekontHareketleri h
JOIN dbo.DekontFisleri f ON f.Id=h.DekontId
LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=f.SirketKodu
LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=f.SirketKodu
LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru
WHERE f.Id=@id AND f.SirketKodu=@company AND f.Turu=1 ORDER BY h.Id", timeout, ct, ("@id", id), ("@company", context.Company)); await tx.CommitAsync(ct);
            // The table name matches the "Table1" given to SqlReportTable.Read above.
            return new ReportDataSnapshot("NewDataSet", "Table1", "XtraReportBosSerbestRapor", new[] { table });
        }
    }
}

/*
 * Reads number templates for a scope and keeps their counters in step with the numbers that
 * callers use. Read gathers matching rows from the dynamic and the standard template tables and
 * attaches a preview of each template's next number. Consume locks one template row and builds its
 * number again. It rejects the call if that number differs from the caller's expected value, and
 * otherwise increments the counter. ConsumeSelection can find a standard template by its preview
 * when no mode is given. Every query carries the same scope parameters from Command. Passing the
 * caller's transaction keeps the row locks until that transaction ends.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record ErpNumberScope(string Company, int UserId, string Department, int Module, int Operation);
internal sealed record ErpNumberOption(int Id, string Mode, string Name, string Preview, int UserId, string Prefix = "");

internal static class ErpNumbering
{
    /// <summary>
    /// Returns dynamic rows before standard rows; within each table, rows for the user come first,
    /// then rows for the department, then rows by ID. When lockTemplates is true, matched rows stay
    /// locked for the transaction; nullLength replaces a null Uzunluk.
    /// </summary>
    internal static async Task<ErpNumberOption[]> Read(SqlConnection c, SqlTransaction? tx, ErpNumberScope scope, CancellationToken ct, bool lockTemplates = false, Func<string, int, int, string>? format = null, int nullLength = 0)
    {
        var rows = new List<ErpNumberOption>();
        foreach (var mode in new[] { "dynamic", "standard" })
        {
            await using var q = Command(c, tx, scope);
            q.CommandText = $"SELECT ID,Aciklama,Onek,No,Uzunluk,KullaniciId FROM dbo.{Table(mode)}" +
                            (lockTemplates ? " WITH(UPDLOCK,HOLDLOCK)" : "") +
                            " WHERE SirketKodu=@company AND ModulNo=@module AND Islemtipi=@operation AND (KullaniciId=@user OR ISNULL(KullaniciId,0)=0) AND (BolumKodu=@department OR BolumKodu IS NULL OR BolumKodu IN('','-1')) ORDER BY CASE WHEN KullaniciId=@user THEN 0 ELSE 1 END,CASE WHEN BolumKodu=@department THEN 0 ELSE 1 END,ID";
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                string preview;
                try
                {
                    preview = (format ?? ErpNumberPattern.Next)(r.IsDBNull(2) ? "" : r.GetString(2),
                    r.IsDBNull(3) ? 0 : Convert.ToInt32(r[3]), r.IsDBNull(4) ? nullLength : Convert.ToInt32(r[4]));
                }
                catch (Exception ex) when (ex is ArgumentException or ArithmeticException) { preview = ""; }
                // An untitled template is named from its ID, for example "Şablon 12".
                rows.Add(new(r.GetInt32(0), mode, r.IsDBNull(1) ? "Şablon " + r.GetInt32(0) : r.GetString(1), preview,
                    r.IsDBNull(5) ? 0 : Convert.ToInt32(r[5]), r.IsDBNull(2) ? "" : r.GetString(2)));
            }
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Checks that the template's current next number still equals expected, then advances the
    /// counter by one; a manual mode consumes nothing.
    /// </summary>
    internal static async Task Consume(SqlConnection c, SqlTransaction? tx, ErpNumberScope scope, string mode, int id,
        string expected, CancellationToken ct, Func<string, int, int, string>? format = null, int nullLength = 0,
        bool allowInvalidPreview = false)
    {
        if (mode == "manual") return;
        var standard = mode is "dynamic" or "standard";
        if (!standard || id <= 0) throw new ArgumentException("Numara şablonu seçimi geçersiz.");

        await using var q = Command(c, tx, scope);
        q.Parameters.Add("@id", SqlDbType.Int).Value = id;
        q.CommandText = $"SELECT Onek,No,Uzunluk FROM dbo.{Table(mode)} WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company AND ModulNo=@module AND Islemtipi=@operation AND (KullaniciId=@user OR ISNULL(KullaniciId,0)=0) AND (BolumKodu=@department OR BolumKodu IS NULL OR BolumKodu IN('','-1'))";
        string generated;
        await using (var r = await q.ExecuteReaderAsync(ct))
        {
            // Covers both an unknown ID and a template outside the caller's company, module,
            // operation, user or department.
            if (!await r.ReadAsync(ct)) throw new ErpAccessDeniedException();
            try { generated = (format ?? ErpNumberPattern.Next)(r.IsDBNull(0) ? "" : r.GetString(0),
                r.IsDBNull(1) ? 0 : Convert.ToInt32(r[1]), r.IsDBNull(2) ? nullLength : Convert.ToInt32(r[2])); }
            catch (ArgumentException) when (allowInvalidPreview && expected == string.Empty) { generated = string.Empty; }
        }
        // A mismatch means the counter or template changed after the preview was taken, so the
        // caller gets a 409.
        if (generated != expected) throw new CardRuleException("Numara başka bir oturumda kullanıldı veya değiştirildi. Numara şablonundan güncel numarayı alın.", 409);
        // Reuses the command, so @id and the scope parameters stay bound; a null No counts as 0
        // and becomes 1.
        q.CommandText = $"UPDATE dbo.{Table(mode)} SET No=ISNULL(No,0)+1 WHERE ID=@id";
        await q.ExecuteNonQueryAsync(ct);
    }

    internal static async Task ConsumeSelection(SqlConnection c, SqlTransaction? tx, ErpNumberScope scope, string? mode, int id, string expected, bool isNew, CancellationToken ct)
    {
        if (mode is null)
        {
            // Without a mode, only new records look for a template; existing ones consume nothing.
            if (!isNew) return;
            var rows = await Read(c, tx, scope, ct, true);
            // Matches only standard templates and never an empty expected number; the first match
            // in Read's order wins.
            var manual = rows.FirstOrDefault(n => n.Mode == "standard" && n.Preview == expected && expected != "");
            if (manual is null) return;
            mode = manual.Mode;
            id = manual.Id;
        }
        await Consume(c, tx, scope, mode, id, expected, ct);
    }

    /// <summary>
    /// Any mode other than "dynamic" maps to the standard table, so callers must validate the mode
    /// first.
    /// </summary>
    private static string Table(string mode) => mode == "dynamic" ? "NumaraSablonuDinamik" : "NumaraSablonu";
    private static SqlCommand Command(SqlConnection c, SqlTransaction? t, ErpNumberScope s)
    {
        var q = new SqlCommand { Connection = c, Transaction = t };
        q.Parameters.Add("@company", SqlDbType.NVarChar, 100).Value = s.Company;
        q.Parameters.Add("@user", SqlDbType.Int).Value = s.UserId;
        q.Parameters.Add("@department", SqlDbType.NVarChar, 100).Value = s.Department;
        q.Parameters.Add("@module", SqlDbType.Int).Value = s.Module;
        q.Parameters.Add("@operation", SqlDbType.Int).Value = s.Operation;
        return q;
    }
}

/*
 * Claims the next document number from a numbering template row in three calls on one transaction.
 * Read locks and returns the matching template, Next formats the number from it, and Consume
 * stores the advanced counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>Claims the same user-scoped numbering sequence used by ERP record forms.</summary>
internal static class ErpLegacyNumbering
{
    internal static async Task<Dictionary<string, object?>?> Read(SqlConnection db, SqlTransaction tx,
        IntegrationImportContext actor, int module, int type, int timeout, CancellationToken ct)
    {
        // UPDLOCK with HOLDLOCK keeps the row locked until the transaction ends, so a concurrent
        // claim waits instead of reading the same counter. A template for this user is preferred
        // over a shared one (user null or 0), and ties go to the lowest ID.
        var rows = await SqlRowReader.Read(db, tx, """
            SELECT TOP(1) * FROM dbo.NumaraSablonu WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ModulNo=@module
            AND Islemtipi=@type AND (KullaniciId=@user OR ISNULL(KullaniciId,0)=0)
            AND (BolumKodu=@department OR BolumKodu IS NULL OR BolumKodu IN(N'',N'-1'))
            ORDER BY CASE WHEN KullaniciId=@user THEN 0 ELSE 1 END,ID
            """, timeout, ct,
            ("@company", actor.Company), ("@module", module), ("@type", type),
            ("@user", actor.UserId), ("@department", actor.Department));
        return rows.SingleOrDefault();
    }

    /// <summary>
    /// No template gives an empty number, while a template with a null counter or null length
    /// throws.
    /// </summary>
    internal static string Next(Dictionary<string, object?>? row) => row is null ? "" :
        row.GetValueOrDefault("No") is null || row.GetValueOrDefault("Uzunluk") is null
            ? throw new CardRuleException("Kaynak numara şablonunun sayacı veya uzunluğu boş. Şablonu düzeltin veya kayıt numarasını elle verin.")
            : ErpLegacyNumberPattern.Next(row.GetValueOrDefault("Onek") as string, Convert.ToInt32(row["No"]), Convert.ToInt32(row["Uzunluk"]));

    internal static async Task Consume(SqlConnection db, SqlTransaction tx, Dictionary<string, object?>? row, int timeout, CancellationToken ct)
    {
        // Writes No + 1 back to the template's ID, so with No = 41 the next claim sees 42; a null
        // row writes nothing.
        if (row is not null) await SqlRecordWriter.Write(db, tx, "NumaraSablonu", "ID", Convert.ToInt32(row["ID"]),
            new Dictionary<string, object?> { ["No"] = Convert.ToInt32(row["No"]) + 1 }, timeout, ct);
    }
}

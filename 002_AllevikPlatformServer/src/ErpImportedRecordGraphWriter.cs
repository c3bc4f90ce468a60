/*
 * Inserts an ordered set of accounting and stock records as one graph, where later records take
 * the generated keys of earlier ones. Write first checks each record's table, key column, company
 * and references, and validates the record against its table schema. If any record fails, no row
 * is written. It then inserts the records in array order on the caller's transaction and fills
 * each reference field from keys already returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>Writes a complete validated accounting/stock graph in database save order.</summary>
internal static class ErpImportedRecordGraphWriter
{
    /// <summary>
    /// Only these tables may appear in a graph; any other table name is refused as access denied.
    /// </summary>
    private static readonly HashSet<string> Tables = new()
    {
        "Belgeler", "MalzemeFisleri", "BelgeDetaylari", "CariHareketleri", "KasaFisleri",
        "CariHareketFisleri", "BankaFisleri", "BankaHareketleri"
    };

    internal static async Task<int[]> Write(SqlConnection db, SqlTransaction tx, string company, ImportedRecordGraph graph,
        int timeout, CancellationToken ct, bool ncrSource = false)
    {
        if (graph.Records.Length == 0 || graph.Root < 0 || graph.Root >= graph.Records.Length)
            throw new ArgumentException("Aktarım kayıt planı boş veya geçersiz.");
        var ids = new int[graph.Records.Length];
        var schemas = new Dictionary<string, List<Dictionary<string, object?>>>();
        for (var i = 0; i < graph.Records.Length; i++)
        {
            var record = graph.Records[i];
            // The key column must match its table: BelgeId for Belgeler, Id for MalzemeFisleri and
            // ID for the rest. A wrong key, or a SirketKodu other than company, is treated as
            // access denied.
            if (!Tables.Contains(record.Table) || record.Key != (record.Table == "Belgeler" ? "BelgeId" : record.Table == "MalzemeFisleri" ? "Id" : "ID") ||
                Convert.ToString(record.Values.GetValueOrDefault("SirketKodu")) != company) throw new ErpAccessDeniedException();
            // A reference must point to an earlier record, and its field must not already carry a
            // value, so the key is always known when the second pass reaches it.
            if (record.References.Any(r => r.Record < 0 || r.Record >= i || record.Values.ContainsKey(r.Field)))
                throw new ArgumentException("Aktarım kayıt bağlantısı geçersiz.");
            if (!schemas.ContainsKey(record.Table)) schemas[record.Table] = await SqlRecordSchema.Read(db, tx, record.Table, timeout, ct);
            var candidate = new Dictionary<string, object?>(record.Values);
            // Reference fields get a placeholder of 1 so that schema validation sees them filled
            // before the real keys exist.
            foreach (var r in record.References) candidate[r.Field] = 1;
            SqlRecordSchema.Validate(schemas[record.Table], candidate, true);
        }
        for (var i = 0; i < graph.Records.Length; i++)
        {
            var record = graph.Records[i];
            var values = new Dictionary<string, object?>(record.Values);
            // Each reference takes the key returned for its target; for example, ids[0] = 57 puts
            // 57 into a later record's reference to record 0.
            foreach (var r in record.References) values[r.Field] = ids[r.Record];
            ids[i] = await SqlRecordWriter.Write(db, tx, record.Table, record.Key, 0, values, timeout, ct);
        }
        return ids;
    }
}

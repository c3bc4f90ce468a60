/*
 * Checks, inside the caller's transaction, that no row still points at a dbo row in an owned set,
 * and throws CardRuleException with 409 at the first one found. owners maps a dbo table name to a
 * SQL predicate with a {row} placeholder that picks the set's rows. Declared foreign keys into dbo
 * are checked first. Columns with no foreign key whose names match the conventional map are
 * checked next. Both routes call the local Check with a child table, a parent table and a join
 * condition.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class SqlOwnedGraphReferenceGuard
{
    internal static async Task Demand(SqlConnection db, SqlTransaction tx, int timeout, IReadOnlyDictionary<string,string> owners,
        IReadOnlyDictionary<string,(string Schema,string Column)> conventional, (string Name, object? Value)[] args, CancellationToken ct)
    {
        var rels = await SqlRowReader.Read(db,tx,@"SELECT fkc.constraint_object_id FK,s.name [Schema],tb.name [Table],c.name Field,rt.name RootTable,rc.name RootField FROM sys.foreign_key_columns fkc JOIN sys.tables tb ON tb.object_id=fkc.parent_object_id JOIN sys.schemas s ON s.schema_id=tb.schema_id JOIN sys.columns c ON c.object_id=tb.object_id AND c.column_id=fkc.parent_column_id JOIN sys.tables rt ON rt.object_id=fkc.referenced_object_id JOIN sys.schemas rs ON rs.schema_id=rt.schema_id JOIN sys.columns rc ON rc.object_id=rt.object_id AND rc.column_id=fkc.referenced_column_id WHERE rs.name='dbo'",timeout,ct);
        // Each group is one constraint: a composite key yields one row per column, and the column
        // pairs are joined with AND into a single match.
        foreach (var rel in rels.GroupBy(r => r["FK"]!))
        {
            var f=rel.First(); await Check(Convert.ToString(f["Schema"])!,Convert.ToString(f["Table"])!,Convert.ToString(f["RootTable"])!,
                string.Join(" AND ",rel.Select(r=>"child."+Q(Convert.ToString(r["Field"])!)+"=parent."+Q(Convert.ToString(r["RootField"])!))));
        }
        var columns=await SqlRowReader.Read(db,tx,@"SELECT s.name [Schema],t.name [Table],c.name Field FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id WHERE NOT EXISTS(SELECT 1 FROM sys.foreign_key_columns fk WHERE fk.parent_object_id=t.object_id AND fk.parent_column_id=c.column_id)",timeout,ct);
        foreach (var col in columns)
        {
            var field=Convert.ToString(col["Field"])!;
            // An exact name match wins; otherwise a name ending in BelgeDetayId or FaturaDetayId,
            // such as XFaturaDetayId, falls back to the BelgeDetayId entry.
            var key=conventional.ContainsKey(field)?field:field.EndsWith("BelgeDetayId",StringComparison.Ordinal)||field.EndsWith("FaturaDetayId",StringComparison.Ordinal)?"BelgeDetayId":field;
            if (conventional.TryGetValue(key, out var target)) await Check(Convert.ToString(col["Schema"])!,Convert.ToString(col["Table"])!,target.Schema,"child."+Q(field)+"=parent."+Q(target.Column));
        }
        async Task Check(string schema,string table,string root,string match)
        {
            if (!owners.ContainsKey(root)) return;
            // Child rows that satisfy the child table's own owned predicate are excluded, so
            // references that stay inside the set pass.
            var extra = schema=="dbo"&&owners.TryGetValue(table,out var foreign)?" AND CASE WHEN ("+foreign.Replace("{row}","child")+") THEN 1 ELSE 0 END=0":"";
            // UPDLOCK,HOLDLOCK keep the ranges read here locked until the transaction ends; args
            // supply the parameters the owner predicates use.
            var badSql=$"SELECT TOP(1) 1 used FROM {Q(schema)}.{Q(table)} child WITH(UPDLOCK,HOLDLOCK) WHERE EXISTS(SELECT 1 FROM dbo.{Q(root)} parent WITH(UPDLOCK,HOLDLOCK) WHERE {owners[root].Replace("{row}","parent")} AND {match}){extra}";
            var bad=await SqlRowReader.Read(db,tx,badSql,timeout,ct,args);
            if (bad.Count>0) throw new CardRuleException("Belgenin kaynak silme kümesi dışında bağlı kaydı var: "+schema+"."+table+". Bağlı kayıtlar silinmedi.", 409);
        }
    }
    /// <summary>
    /// Brackets an identifier and doubles any ], so a]b becomes [a]]b].
    /// </summary>
    internal static string Q(string s)=>"["+s.Replace("]","]]")+"]";
}
internal sealed record OwnedSqlRecord(string Table,string Key,int Id);

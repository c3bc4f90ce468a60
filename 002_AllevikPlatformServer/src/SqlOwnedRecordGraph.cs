/*
 * Checks, inside the caller's transaction, that no row outside the set being removed still points
 * at any root record, and throws a 409 CardRuleException on the first such row. The first pass
 * walks declared foreign keys into dbo root tables. The second pass checks columns that carry no
 * foreign key but whose names are listed for the root's table. Rows in roots or additionalOwned
 * are exempt when the referencing table is in dbo. Each probe locks what it reads, so the result
 * holds until the transaction ends.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class SqlOwnedRecordGraph
{
 /// <summary>
 /// Brackets an identifier and doubles any closing bracket, so "a]b" becomes "[a]]b]".
 /// </summary>
 static string Q(string value) => "[" + value.Replace("]", "]]") + "]";
 internal static string Text(Dictionary<string,object> row,string key) => Convert.ToString(row[key])!;
 internal static async Task DemandRemovable(SqlConnection c, SqlTransaction t, IReadOnlyList<OwnedSqlRecord> roots, IReadOnlyList<OwnedSqlRecord> additionalOwned, int timeout, CancellationToken ct)
 {
  // With no roots there is nothing to protect, so the catalog queries are skipped too.
  if (roots.Count == 0) return;
  // Records removed together may reference each other, so both lists form the exemption set.
  var owned = roots.Concat(additionalOwned).ToArray();
  // One row per column pair of each foreign key whose referenced table is in dbo; a composite key
  // yields several rows sharing one ConstraintId.
  var fks = await SqlRowReader.Read(c,t,
   "SELECT fk.constraint_object_id ConstraintId,s.name [Schema],tb.name [Table],cl.name [Field],rt.name RootTable,rc.name RootField\r\n" +
   "FROM sys.foreign_key_columns fk JOIN sys.tables tb ON tb.object_id=fk.parent_object_id JOIN sys.schemas s ON s.schema_id=tb.schema_id\r\n" +
   "JOIN sys.columns cl ON cl.object_id=tb.object_id AND cl.column_id=fk.parent_column_id JOIN sys.tables rt ON rt.object_id=fk.referenced_object_id JOIN sys.schemas rs ON rs.schema_id=rt.schema_id\r\n" +
   "JOIN sys.columns rc ON rc.object_id=rt.object_id AND rc.column_id=fk.referenced_column_id WHERE rs.name='dbo'", timeout, ct);
  foreach(var root in roots)
   foreach(var group in fks.Where(r => Text(r,"RootTable")==root.Table).GroupBy(r=>r["ConstraintId"]))
   {
    // Each group is one constraint, so every row in it names the same child schema and table.
    var element=group.First();
    var schema=Text(element,"Schema"); var table=Text(element,"Table");
    // Two column pairs A→X and B→Y give "child.[A]=parent.[X] AND child.[B]=parent.[Y]".
    var join=string.Join(" AND ",group.Select(r=>"child."+Q(Text(r,"Field"))+"=parent."+Q(Text(r,"RootField"))));
    // Owned records carry only a table name, so exemptions apply only to dbo children; owned rows
    // (T,K,5) and (T,K,7) add " AND child.[K] NOT IN(5,7)".
    var exempt=schema=="dbo" ? string.Concat(owned.Where(o=>o.Table==table).GroupBy(o=>o.Key).Select(g=>" AND child."+Q(g.Key)+" NOT IN("+string.Join(',',g.Select(o=>o.Id))+")")) : "";
    // Existence is enough, hence TOP(1); UPDLOCK and HOLDLOCK keep the matched range locked, so a
    // new reference cannot be inserted before the transaction ends.
    var rows=await SqlRowReader.Read(c,t,$"SELECT TOP(1) 1 N FROM {Q(schema)}.{Q(table)} child WITH(UPDLOCK,HOLDLOCK) WHERE EXISTS(SELECT 1 FROM dbo.{Q(root.Table)} parent WITH(HOLDLOCK) WHERE parent.{Q(root.Key)}=@id AND {join}){exempt}",timeout,ct,("@id",root.Id));
    if (rows.Count>0) throw new CardRuleException("Bağlı ödeme kaydının dış ilişkisi var: "+schema+"."+table+". İşlem yapılmadı.",409,null);
   }
  // Lists every column in every schema that is not part of any foreign key, for the name-based
  // pass.
  var columns=await SqlRowReader.Read(c,t,"SELECT s.name [Schema],tb.name [Table],cl.name [Field] FROM sys.tables tb JOIN sys.schemas s ON s.schema_id=tb.schema_id JOIN sys.columns cl ON cl.object_id=tb.object_id WHERE NOT EXISTS(SELECT 1 FROM sys.foreign_key_columns fk WHERE fk.parent_object_id=tb.object_id AND fk.parent_column_id=cl.column_id)",timeout,ct);
  foreach(var root in roots)
  {
   // Column names known to hold this root table's id without a declared key; other tables get an
   // empty list and skip this pass.
   var names=root.Table switch{
    "CariHareketleri"=>new[]{"CariHareketId","KarsiIslemCariHareketId","CariHareketBorcId","CariHareketAlacakId"},
    "KasaFisleri"=>new[]{"KasaFisId","KasaFisleriId","KasaHareketId"},
    "KrediKartHarcama"=>new[]{"HarcamaId","KrediKartHarcamaId","PesinKartHarcamaId","KrediKartiHarcamaFisId"},
    "BankaHareketleri"=>new[]{"BankaHareketId"},
    "CariHareketFisleri"=>new[]{"CariHareketFisId","PesinPosFisId"},
    _=>Array.Empty<string>()};
   // Names are matched case-insensitively across all schemas.
   foreach(var column in columns.Where(r=>names.Contains(Text(r,"Field"),StringComparer.OrdinalIgnoreCase)))
   {
    var schema=Text(column,"Schema"); var table=Text(column,"Table"); var field=Text(column,"Field");
    // The root's own key column would always match itself, so it is skipped.
    if (schema=="dbo" && table==root.Table && field==root.Key) continue;
    // Same locked existence probe and dbo exemption as above, but comparing the column directly to
    // the root id.
    var rows=await SqlRowReader.Read(c,t,$"SELECT TOP(1) 1 N FROM {Q(schema)}.{Q(table)} child WITH(UPDLOCK,HOLDLOCK) WHERE child.{Q(field)}=@id" + (schema=="dbo"?string.Concat(owned.Where(o=>o.Table==table).GroupBy(o=>o.Key).Select(g=>" AND child."+Q(g.Key)+" NOT IN("+string.Join(',',g.Select(o=>o.Id))+")")):""),timeout,ct,("@id",root.Id));
    if (rows.Count>0) throw new CardRuleException("Bağlı ödeme kaydının dış ilişkisi var: "+schema+"."+table+" · "+field+". İşlem yapılmadı.",409,null);
   }
  }
 }
}

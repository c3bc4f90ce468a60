/*
 * Lets an import plan look up card rows as if pending registrations were already stored. For each
 * definition it keeps a session temp table that mirrors the dbo field types and adds PlanNativeId,
 * PlanIdentity and PlanSort. Initialize must run before Register or Find, and everything runs on
 * the supplied connection and transaction. Register upserts one planned row per identity. Find
 * merges matching dbo rows with planned rows, and planned rows hide dbo rows that share their
 * native id. DisposeAsync drops the temp tables while the transaction is still attached.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed class SqlProjectedCardSet : IAsyncDisposable
{
 /// <summary>
 /// Card table, key column and the fields mirrored into the temp table.
 /// </summary>
 static readonly Dictionary<string,(string Key,string[] Fields)> Definitions=new(){["Cariler"]=("CariId",new[]{"Kodu","Adi","TckNo","VergiNo"}),["Malzemeler"]=("MalzemeId",new[]{"Kodu","Adi"}),["Plasiyer"]=("PlasiyerId",new[]{"Kodu","Adi"})};
 SqlConnection connection; SqlTransaction transaction; int timeout; string company;
 readonly Dictionary<string,string> tables; readonly Dictionary<string,long> sequence;
 /// <summary>
 /// A fresh GUID per table keeps temp names distinct between instances; sequence remembers each
 /// identity's sort value.
 /// </summary>
 public SqlProjectedCardSet(SqlConnection db,SqlTransaction tx,int timeout,string company){connection=db;transaction=tx;this.timeout=timeout;this.company=company;tables=Definitions.Keys.ToDictionary(k=>k,_=>"#ImportCard"+Guid.NewGuid().ToString("N"));sequence=new(StringComparer.Ordinal);}
 static string Q(string value)=>"[" + value.Replace("]","]]") + "]";
 /// <summary>
 /// Null argument values are sent as DBNull.
 /// </summary>
 async Task<int> Execute(string sql,CancellationToken ct,params (string Name,object? Value)[] args)
 {using var q=new SqlCommand(sql,connection,transaction){CommandTimeout=timeout};foreach(var (d,e) in args)q.Parameters.AddWithValue(d,e??DBNull.Value);return await q.ExecuteNonQueryAsync(ct);}
 internal async Task Initialize(CancellationToken ct)
 {
 // SELECT TOP(0) INTO copies column types without rows. The unique PlanIdentity index allows one
 // planned row per identity. A field index is added only for the listed column types with
 // max_length 1–900, which excludes max-length (-1) columns.
 foreach(var (table,definition) in Definitions){var temp=Q(tables[table]);await Execute($"SELECT TOP(0) {string.Join(',',definition.Fields.Select(Q))} INTO {temp} FROM dbo.{Q(table)};ALTER TABLE {temp} ADD PlanNativeId int NULL,PlanIdentity nvarchar(150) NULL,PlanSort bigint NULL;CREATE UNIQUE INDEX IX_Identity ON {temp}(PlanIdentity);CREATE INDEX IX_Native ON {temp}(PlanNativeId);",ct);foreach(var field in definition.Fields)await Execute($"IF EXISTS(SELECT 1 FROM tempdb.sys.columns WHERE object_id=OBJECT_ID(@table) AND name=@field AND max_length BETWEEN 1 AND 900 AND system_type_id IN(167,175,231,239)) EXEC(N'CREATE INDEX {Q("IX_"+field)} ON {temp}({Q(field)})');",ct,("@table","tempdb.."+tables[table]),("@field",field));}
 }
 internal async Task Register(string table,string identity,int nativeId,IReadOnlyDictionary<string,object?> values,CancellationToken ct)
 {
 var f=Definitions[table].Fields;
 // An identity's sort is fixed at first registration: a positive native id is used as is,
 // otherwise it goes past int.MaxValue, e.g. with three entries already registered the value is
 // 2147483651.
 if(!sequence.TryGetValue(identity,out var sort)){sort=nativeId>0?nativeId:2147483647L+sequence.Count+1;sequence[identity]=sort;}
 // Parameters @v0, @v1… follow Fields order; missing values become null.
 var args=f.Select((n,i)=>("@v"+i,(object?)values.GetValueOrDefault(n))).Concat(new[]{("@identity",(object?)identity),("@id",nativeId),("@sort",sort)}).ToArray();
 // Updates by identity and inserts only when no row was updated.
 await Execute($"UPDATE {Q(tables[table])} SET {string.Join(',',f.Select((n,i)=>Q(n)+"=@v"+i))},PlanNativeId=@id,PlanSort=@sort WHERE PlanIdentity=@identity;IF @@ROWCOUNT=0 INSERT {Q(tables[table])}({string.Join(',',f.Select(Q))},PlanNativeId,PlanIdentity,PlanSort) VALUES({string.Join(',',f.Select((_,i)=>"@v"+i))},@id,@identity,@sort);",ct,args);
 }
 internal async Task<(int Id,string Identity)?> Find(string table,string predicate,CancellationToken ct,params (string Name,object? Value)[] args)
 {
 var key=Definitions[table].Key; var temp=Q(tables[table]);
 // The predicate is spliced into both halves, so it may use only columns present in both tables.
 // dbo rows get a null identity and sort by their key, so existing ids come first and new rows
 // follow in registration order.
 var sql=$"SELECT TOP(1) PlanNativeId,PlanIdentity FROM(SELECT b.{Q(key)} PlanNativeId,CAST(NULL AS nvarchar(1000)) PlanIdentity,CAST(b.{Q(key)} AS bigint) PlanSort FROM dbo.{Q(table)} b WITH(UPDLOCK,HOLDLOCK) WHERE b.SirketKodu=@company AND ({predicate}) AND NOT EXISTS(SELECT 1 FROM {temp} p WHERE p.PlanNativeId=b.{Q(key)}) UNION ALL SELECT PlanNativeId,PlanIdentity,PlanSort FROM {temp} WITH(HOLDLOCK) WHERE ({predicate})) matches ORDER BY PlanSort";
 var rows=await SqlRowReader.Read(connection,transaction,sql,timeout,ct,args.Append(("@company",company)).ToArray());
 // Yields null on no match; for a dbo row the identity converts to an empty string.
 return rows.Count==0?null:(Convert.ToInt32(rows[0]["PlanNativeId"]),Convert.ToString(rows[0]["PlanIdentity"])!);
 }
 /// <summary>
 /// Dropping needs the transaction still attached to its connection; SQL errors during cleanup are
 /// swallowed.
 /// </summary>
 public async ValueTask DisposeAsync(){if(transaction.Connection is null)return;try{foreach(var table in tables.Values)await Execute("DROP TABLE IF EXISTS "+Q(table),CancellationToken.None);}catch(SqlException){}}
}

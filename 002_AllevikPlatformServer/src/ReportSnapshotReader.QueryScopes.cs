/*
 * Nested helper classes that hold per-print state for order, waybill and invoice printing, and
 * that run SQL whose result rows become dictionaries keyed by column name. The scope classes keep
 * the header dictionary, column lists, currency rows and words-conversion type. Row scopes and
 * country filters point back to a parent scope, so small methods can write detail cells by column
 * position or compare a row's UlkeKodu with one code. Find loads one linked record by id,
 * optionally limited to the current company. It raises a 409 rule exception unless exactly one row
 * matches.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader : IReportSnapshotSource
{
    private sealed partial class OrderPrintContext
    {
        /// <summary>
        /// Find: an id of zero or less returns an empty case-insensitive dictionary without
        /// querying. Table and key are put into the SQL text inside brackets; id and company travel
        /// as parameters. With company false the filter clause is left out, so any company's row
        /// can match.
        /// </summary>
        public async Task<Dictionary<string,object?>> Find(string table,string key,int id,bool company=true)
        {
            if(id<=0)return new(StringComparer.OrdinalIgnoreCase);
            var r=await query(
                $"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id"+(company?" AND SirketKodu=@company":""),
                new (string,object?)[]{("@id",id),("@company",reader.menu.SirketNo)});
            // No rows and several rows both end here with status 409, so a missing link and an
            // ambiguous one look the same to the caller.
            if(r.Count!=1) throw new CardRuleException($"Sipariş baskısının bağlı kaydı bulunamadı veya belirsiz: {table}",409,null);
            return r[0];
        }
        /// <summary>
        /// Writes by position: index picks a header column and that column's Name becomes the key,
        /// so index must be within headerColumns.
        /// </summary>
        public void Set(int index,object?value)=>header[headerColumns[index].Name]=value;
        /// <summary>
        /// Looks up a method on wordsType by name with a single decimal parameter and invokes it
        /// with no instance, so it must be static and return a string. For example, ToWords("X",
        /// 12.5m) calls X(12.5m); an unknown name throws InvalidOperationException.
        /// </summary>
        public string ToWords(string method,decimal value)=>(string)(wordsType.GetMethod(method,new[]{typeof(decimal)})??throw new InvalidOperationException("ERP tutar yazı dönüşümü bulunamadı.")).Invoke(null,new object[]{value})!;
        /// <summary>
        /// With no currency row for the id, SingleOrDefault yields null and the result is an empty
        /// string; two matching rows make SingleOrDefault throw.
        /// </summary>
        public string CurrencyCode(int id)=>currencies.Where(r=>Int(r,"DovizTuru")==id).Select(r=>Text(r,"MerkezBankasıKodu")).SingleOrDefault()??"";
        /// <summary>
        /// When PendingOnly is off every row passes; otherwise Miktar 10 with GerceklesenMiktar 4
        /// passes, while 10 with 10 does not.
        /// </summary>
        public bool IsPending(Dictionary<string,object?>r)=>!input.PendingOnly||Dec(r,"Miktar")>Dec(r,"GerceklesenMiktar");
    }
    /// <summary>
    /// Holds one detail row being filled plus the country codes; Set resolves the column name
    /// through the parent context's detailColumns.
    /// </summary>
    private sealed class OrderRowScope
    {
        public Dictionary<string,object?>row=null!;
        public string[]codes=null!;
        public OrderPrintContext scope=null!;
        public void Set(int index,object?value)=>row[scope.detailColumns[index].Name]=value;
    }
    /// <summary>
    /// j selects one entry of parent.codes, so j must be a valid index there; the comparison is
    /// exact string equality.
    /// </summary>
    private sealed class OrderCountryFilter
    {
        public int j;
        public OrderRowScope parent=null!;
        public bool Matches(Dictionary<string,object?>r)=>Text(r,"UlkeKodu")==parent.codes[j];
    }
    /// <summary>
    /// materials maps a material id to a dictionary with "code" and "name"; Item1 of p is the
    /// header record.
    /// </summary>
    private sealed class DocumentDetailScope
    {
        public Dictionary<int,Dictionary<string,object?>>materials=null!;
        public (Dictionary<string,object?>,List<Dictionary<string,object?>>,string)p;
        public List<ReportDataColumn>detailColumns=null!;
        public ReportPrintFilter input=null!;
        /// <summary>
        /// A null MalzemeId is treated as 0 and looked up as key 0.
        /// </summary>
        public bool IsMissingMaterial(Dictionary<string,object?>r)=>!materials.ContainsKey(Convert.ToInt32(r["MalzemeId"]??0));
        public object? HeaderValue(ReportDataColumn f)=>p.Item1.GetValueOrDefault(f.Name);
        /// <summary>
        /// Builds a row with exactly the detailColumns names, missing source values as null, then
        /// sets MalzemeKodu and MalzemeAdi from materials. The materials indexer throws when the id
        /// is absent, so rows failing IsMissingMaterial must be removed before this call.
        /// </summary>
        public Dictionary<string,object?>ToDetailRow(Dictionary<string,object?>r){var row=detailColumns.ToDictionary(f=>f.Name,f=>r.GetValueOrDefault(f.Name));var material=materials[Convert.ToInt32(r["MalzemeId"])];row["MalzemeKodu"]=material["code"];row["MalzemeAdi"]=material["name"];return row;}
        /// <summary>
        /// Both compare the row's Id with input.DocumentId; a row without an Id key throws here.
        /// </summary>
        public bool MatchesDocument(Dictionary<string,object?>r)=>Convert.ToInt32(r["Id"])==input.DocumentId;
        public bool MatchesSelection(Dictionary<string,object?>x)=>Convert.ToInt32(x["Id"])==input.DocumentId;
    }
    private sealed class SystemQueryScope
    {
        public SqlConnection system=null!;
        public ReportSnapshotReader owner=null!;
        public CancellationToken ct;
        public async Task<ReportDataTable> Query(string name,string sql,int id)
        {
            using var q=new SqlCommand(sql,system){CommandTimeout=owner.settings.CommandTimeoutSeconds};
            q.Parameters.AddWithValue("@id",id);
            using var reader=await q.ExecuteReaderAsync(ct);
            // Only int and byte[] get their own type names; every other type, such as decimal or
            // DateTime, is labelled "string" while the row keeps the provider's value.
            var cols=Enumerable.Range(0,reader.FieldCount).Select(i=>new ReportDataColumn(reader.GetName(i),reader.GetFieldType(i)==typeof(int)?"int":reader.GetFieldType(i)==typeof(byte[])?"base64Binary":"string")).ToArray();
            var items=new List<Dictionary<string,object?>>();
            // A new dictionary per row with the default, case-sensitive comparer; if two columns
            // share a name, the later one's value wins.
            while(await reader.ReadAsync(ct)){var row=new Dictionary<string,object?>();for(var i=0;i<reader.FieldCount;i++)row[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i);items.Add(row);}
            return new ReportDataTable(name,cols,items);
        }
    }
    /// <summary>
    /// Runs on a caller-supplied connection and transaction, so it sees that transaction's
    /// uncommitted work.
    /// </summary>
    private sealed class SlipQueryScope
    {
        public ReportSnapshotReader owner=null!;
        public CancellationToken ct;
        public async Task<ReportDataTable> Query(SqlConnection db,SqlTransaction transaction,string name,string sql,params(string,object?)[]args)
        {
            using var q=new SqlCommand(sql,db,transaction){CommandTimeout=owner.settings.CommandTimeoutSeconds};
            // A null argument is sent as DBNull.Value, meaning SQL NULL.
            foreach(var(n,value)in args)q.Parameters.AddWithValue(n,value??DBNull.Value);
            using var r=await q.ExecuteReaderAsync(ct);
            // Types outside this chain, for example Guid, fall through to "string".
            var columns=Enumerable.Range(0,r.FieldCount).Select(i=>new ReportDataColumn(r.GetName(i),r.GetFieldType(i)==typeof(decimal)?"decimal":r.GetFieldType(i)==typeof(int)?"int":r.GetFieldType(i)==typeof(short)?"short":r.GetFieldType(i)==typeof(long)?"long":r.GetFieldType(i)==typeof(DateTime)?"dateTime":r.GetFieldType(i)==typeof(bool)?"boolean":r.GetFieldType(i)==typeof(byte[])?"base64Binary":r.GetFieldType(i)==typeof(double)?"double":r.GetFieldType(i)==typeof(float)?"float":"string")).ToArray();
            var rows=new List<Dictionary<string,object?>>();
            // The check runs before each add, so 5,000 rows succeed and reading a 5,001st row
            // throws.
            while(await r.ReadAsync(ct)){if(rows.Count>=5000)throw new CardRuleException("Fiş raporu 5.000 satır sınırını aşıyor.",409,null);var row=new Dictionary<string,object?>();for(var i=0;i<r.FieldCount;i++)row[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);rows.Add(row);}
            return new ReportDataTable(name,columns,rows);
        }
    }
    /// <summary>
    /// Same lookup, header and words helpers as the order context, but it holds its own connection
    /// and transaction and its error message names waybill printing.
    /// </summary>
    private sealed class WaybillScope
    {
        public SqlConnection c=null!;
        public SqlTransaction t=null!;
        public ReportSnapshotReader owner=null!;
        public CancellationToken ct;
        public Dictionary<string,object?>header=null!;
        public IReadOnlyList<ReportDataColumn>headerColumns=null!;
        public Type wordsType=null!;
        public List<Dictionary<string,object?>>currencies=null!;
        public IReadOnlyList<ReportDataColumn>detailColumns=null!;
        /// <summary>
        /// Forwards the scope's connection, transaction, configured timeout and token together with
        /// the arguments.
        /// </summary>
        public async Task<List<Dictionary<string,object?>>>Read(string sql,params(string,object?)[]args)=>await SqlRowReader.Read(c,t,sql,owner.settings.CommandTimeoutSeconds,ct,args);
        public async Task<Dictionary<string,object?>>Find(string table,string key,int id,bool company=true)
        {
            if(id<=0)return new(StringComparer.OrdinalIgnoreCase);
            var r=await Read($"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id"+(company?" AND SirketKodu=@company":""),("@id",id),("@company",owner.menu.SirketNo));
            if(r.Count!=1)throw new CardRuleException($"İrsaliye baskısının bağlı kaydı bulunamadı veya belirsiz: {table}",409,null);
            return r[0];
        }
        public void Set(int index,object?value)=>header[headerColumns[index].Name]=value;
        public string ToWords(string method,decimal value)=>(string)(wordsType.GetMethod(method,new[]{typeof(decimal)})??throw new InvalidOperationException("ERP tutar yazı dönüşümü bulunamadı.")).Invoke(null,new object[]{value})!;
        public string CurrencyCode(int id)=>currencies.Where(r=>Int(r,"DovizTuru")==id).Select(r=>Text(r,"MerkezBankasıKodu")).SingleOrDefault()??"";
    }
    private sealed class WaybillRowScope
    {
        public Dictionary<string,object?>row=null!;
        public string[]codes=null!;
        public WaybillScope parent=null!;
        /// <summary>
        /// index must be within parent.detailColumns.
        /// </summary>
        public void Set(int index,object?value)=>row[parent.detailColumns[index].Name]=value;
    }
    private sealed class WaybillCountryFilter
    {
        public int j;
        public WaybillRowScope parent=null!;
        /// <summary>
        /// Compares with parent.codes[j]; j must be a valid index.
        /// </summary>
        public bool Matches(Dictionary<string,object?>r)=>Text(r,"UlkeKodu")==parent.codes[j];
    }
    /// <summary>
    /// Mirrors the waybill scope for invoice printing; only the Find error message differs.
    /// </summary>
    private sealed class InvoiceScope
    {
        public SqlConnection c=null!;
        public SqlTransaction t=null!;
        public ReportSnapshotReader owner=null!;
        public CancellationToken ct;
        public Dictionary<string,object?>header=null!;
        public IReadOnlyList<ReportDataColumn>headerColumns=null!;
        public Type wordsType=null!;
        public List<Dictionary<string,object?>>currencies=null!;
        public IReadOnlyList<ReportDataColumn>detailColumns=null!;
        public async Task<List<Dictionary<string,object?>>>Read(string sql,params(string,object?)[]args)=>await SqlRowReader.Read(c,t,sql,owner.settings.CommandTimeoutSeconds,ct,args);
        public async Task<Dictionary<string,object?>>Find(string table,string key,int id,bool company=true)
        {
            if(id<=0)return new(StringComparer.OrdinalIgnoreCase);
            var r=await Read($"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id"+(company?" AND SirketKodu=@company":""),("@id",id),("@company",owner.menu.SirketNo));
            if(r.Count!=1)throw new CardRuleException($"Fatura baskısının bağlı kaydı bulunamadı veya belirsiz: {table}",409,null);
            return r[0];
        }
        public void Set(int index,object?value)=>header[headerColumns[index].Name]=value;
        public string ToWords(string method,decimal value)=>(string)(wordsType.GetMethod(method,new[]{typeof(decimal)})??throw new InvalidOperationException("ERP tutar yazı dönüşümü bulunamadı.")).Invoke(null,new object[]{value})!;
        public string CurrencyCode(int id)=>currencies.Where(r=>Int(r,"DovizTuru")==id).Select(r=>Text(r,"MerkezBankasıKodu")).SingleOrDefault()??"";
    }
    /// <summary>
    /// Unlike the order and waybill row scopes it carries no codes; the invoice country filter
    /// holds them itself.
    /// </summary>
    private sealed class InvoiceRowScope
    {
        public Dictionary<string,object?>row=null!;
        public InvoiceScope parent=null!;
        public void Set(int index,object?value)=>row[parent.detailColumns[index].Name]=value;
    }
    private sealed class InvoiceCountryFilter
    {
        public string[]codes=null!;
        public int j;
        public Func<Dictionary<string,object?>,bool>filter=null!;
        /// <summary>
        /// Exact comparison of the row's UlkeKodu with codes[j]; j must be a valid index into this
        /// filter's own codes.
        /// </summary>
        public bool Matches(Dictionary<string,object?>r)=>Text(r,"UlkeKodu")==codes[j];
    }
}

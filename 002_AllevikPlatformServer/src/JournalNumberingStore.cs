/*
 * Renumbers a company's journal entries for a date range, in two steps: Preview and Save. Read
 * loads, for non-hidden entries, the highest existing journal number dated before the range and
 * every entry inside the range ordered by date then Id. Preview hashes those rows into a version
 * and reports the numbers that would be assigned. Save rereads under locks and compares the
 * version with the caller's. It then writes consecutive numbers and logs each change, so any edit
 * made after the preview makes the save fail.
 */
namespace Allevik.Platform.Server;

using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

internal sealed class JournalNumberingStore(SqlConnection connection, SqlTransaction? transaction, string company, int companyId, int userId, string userName, int timeout)
{
    /// <summary>
    /// Save compares this value with the caller's scope before writing, and the same value is part
    /// of the preview hash.
    /// </summary>
    private string Scope => $"{company}:{companyId}:{userId}:13-2-3";
    /// <summary>
    /// Adds a time of day to the end date's midnight to form the inclusive upper bound, which Read
    /// sends as millisecond text converted to datetime2.
    /// </summary>
    internal static DateTime EndOfRange(DateTime end)=>end.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(99);
    /// <summary>
    /// 1753-01-01 is the lowest SQL Server datetime value. The sum is computed as long, so with
    /// LastNumber = int.MaxValue - 1 and 2 rows, it gives int.MaxValue + 1 and is rejected.
    /// </summary>
    internal static void Validate(JournalNumberingRequest input,int count=0){if(input.Start.Date<new DateTime(1753,1,1)||input.End.Date<input.Start.Date) throw new ArgumentException("Başlangıç ve bitiş tarihlerini kontrol edin.");if((long)input.LastNumber+count>int.MaxValue) throw new ArgumentException("Atanacak yevmiye numarası tamsayı sınırını aşıyor.");}
    private async Task<(List<Dictionary<string,object?>> Rows,int Previous)> Read(JournalNumberingRequest input,CancellationToken ct)
    {
        Validate(input);
        // Only inside a transaction, update and range locks are held until it ends, so the counted
        // rows and the range cannot change before Save's updates.
        var hint = transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
        var maxRows=await SqlRowReader.Read(connection,transaction,"SELECT MAX(YevmiyeNo) AS LastNumber FROM dbo.MuhasebeFisleri "+hint+" WHERE SirketKodu=@company AND (GizliBelge=0 OR GizliBelge IS NULL) AND Tarih<@start",timeout,ct,("@company",company),("@start",input.Start.Date));
        var previous=maxRows[0]["LastNumber"]is null?0:Convert.ToInt32(maxRows[0]["LastNumber"]);
        var rows=await SqlRowReader.Read(connection,transaction,"SELECT * FROM dbo.MuhasebeFisleri "+hint+" WHERE SirketKodu=@company AND (GizliBelge=0 OR GizliBelge IS NULL) AND Tarih>=@start AND Tarih<=CONVERT(datetime2,@end,126) ORDER BY Tarih,Id",timeout,ct,("@company",company),("@start",input.Start.Date),("@end",EndOfRange(input.End).ToString("yyyy-MM-ddTHH:mm:ss.fff",CultureInfo.InvariantCulture)));
        // A stored -1 as the previous maximum is reported as 0.
        return(rows,previous==-1?0:previous);
    }
    private JournalNumberingPreview Preview(JournalNumberingRequest input,List<Dictionary<string,object?>> rows,int previous)
    {
        Validate(input,rows.Count);
        // Every column of every row, plus the scope, dates, LastNumber and previous, feeds the
        // hash, so any change to any of them gives a different version.
        var hash=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{Scope,Start=input.Start.Date,End=input.End.Date,input.LastNumber,previous,rows=rows})));
        // With LastNumber 100 and 3 rows, the first number is 101 and the last is 103; with no
        // rows, both are null.
        return new(Scope,hash,previous,rows.Count,rows.Count==0?null:input.LastNumber+1,rows.Count==0?null:input.LastNumber+rows.Count);
    }
    internal async Task<JournalNumberingPreview> Preview(JournalNumberingRequest input,CancellationToken ct)
    {var(rows,previous)=await Read(input,ct);return Preview(input,rows,previous);}
    internal async Task<JournalNumberingPreview> Save(JournalNumberingSave input,CancellationToken ct)
    {
        // Serializable isolation makes the locking hints in Read hold the range stable.
        if(transaction is null||transaction.IsolationLevel!=IsolationLevel.Serializable)throw new InvalidOperationException("Yevmiye numaralandırma serializable transaction gerektirir.");
        if(input.Scope!=Scope)throw new ErpAccessDeniedException();
        var request=new JournalNumberingRequest(input.Start,input.End,input.LastNumber);
        var(rows,previous)=await Read(request,ct);
        var current=Preview(request,rows,previous);
        // The lock-protected reread must hash to exactly the version that the caller previewed.
        if(current.Version!=input.Version)throw new CardRuleException("Fişler veya numaralandırma bilgileri değişti. Yeniden önizleme yapın.");
        var number=input.LastNumber;
        foreach(var row in rows)
        {
            // Numbers follow the Read order (date, then Id), starting at LastNumber + 1.
            var id=Convert.ToInt32(row["Id"]);number++;
            using var command=new SqlCommand("UPDATE dbo.MuhasebeFisleri SET YevmiyeNo=@number WHERE Id=@id AND SirketKodu=@company AND (GizliBelge=0 OR GizliBelge IS NULL)",connection,transaction){CommandTimeout=timeout};
            command.Parameters.AddWithValue("@number",number);command.Parameters.AddWithValue("@id",id);command.Parameters.AddWithValue("@company",company);
            // A row that is hidden, deleted or moved to another company updates zero rows and
            // aborts the save.
            var changed=await command.ExecuteNonQueryAsync(ct);if(changed!=1)throw new CardRuleException("Fiş değişti. Yeniden önizleme yapın.");
            await ErpBusinessLog.Write(connection,transaction,timeout,company,userId,userName,11,3,id,$"Yevmiye numaralandırma · {number}",false,ct);
        }
        return current;
    }
}

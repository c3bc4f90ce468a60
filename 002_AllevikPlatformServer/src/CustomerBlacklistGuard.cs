/*
 * Stops product issue and payment work for a blacklisted customer by reading its blacklist row,
 * inside the caller's transaction when one is given.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class CustomerBlacklistGuard
{
    internal static async Task Demand(SqlConnection c,SqlTransaction? tx,string company,int customer,int timeout,CancellationToken ct)
    {
        // Ids of zero or below skip the check entirely.
        if(customer<=0)return;
        List<Dictionary<string,object?>> r;
        // HOLDLOCK keeps the read lock until the transaction ends, so the listed flag cannot
        // change before the caller commits. Errors 207 and 208 (invalid column or object) mean the
        // table is missing.
        try{r=await SqlRowReader.Read(c,tx,"SELECT Listed FROM dbo.WebCustomerBlacklist WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id",timeout,ct,("@company",company),("@id",customer));}
        catch(SqlException e)when(e.Number is 207 or 208){throw new CardRuleException("Veritabanı güncelleme çalıştırınız.");}
        // No row counts as not listed.
        var listed=r.SingleOrDefault()?.GetValueOrDefault("Listed");
        if(listed is bool b&&b)throw new CardRuleException("Cari kara listede. Ürün çıkışı ve ödeme işlemleri yapılamaz. Yönetici kara liste kaydını inceleyip gerekirse inisiyatif vermelidir.");
    }
}

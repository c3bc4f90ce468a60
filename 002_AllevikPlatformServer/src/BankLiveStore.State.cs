/*
 * Changes the state of one live bank movement row (cancel, restore, mark, unmark, or legacy
 * unmark) inside a serializable transaction. The row and any BankaHareketleri rows pointing at it
 * are locked until commit. Scope, account access and row version are checked first, then rules
 * decide whether the action is allowed. The new values are schema-checked, written, and logged in
 * the same transaction.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using ExcelDataReader;

namespace Allevik.Platform.Server;

internal sealed partial class BankLiveStore
{
    /// <summary>
    /// Scope must equal "user:company:companyId" from the current context. A missing row, or one
    /// whose bank account is not among Accounts, is denied. A version mismatch returns 409. The row
    /// counts as linked if any link field is above zero or a BankaHareketleri row has it as
    /// CanliHareketId.
    /// </summary>
    internal async Task ChangeState(BankLiveStateCommand input,CancellationToken ct)
    { if(input.Scope!=$"{context.UserId}:{context.Company}:{context.CompanyId}")throw new CardRuleException("Şirket veya kullanıcı oturumu değişti.",409);using var t=connection.BeginTransaction(IsolationLevel.Serializable);var rows=await Rows(t,"SELECT * FROM dbo.BankaHareketCanliTempOb WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",context.Company));var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();if(!(await Accounts(t,ct)).Any(a=>a.Id==I(row,"BankaHesapErpId")))throw new ErpAccessDeniedException();if(CashCardStore.Version(row)!=input.Version)throw new CardRuleException("Canlı hareket değişti. Listeyi yenileyin.",409);bool matched=row.GetValueOrDefault("Eslendi") is bool mv&&mv,cancelled=row.GetValueOrDefault("IptalEdildi") is bool cv&&cv;bool linked=I(row,"EslenenBankaHareketId")>0||I(row,"EslenenBankaFisId")>0||I(row,"EslemeTuru")>0||(await Rows(t,"SELECT ID FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CanliHareketId=@id",ct,("@company",context.Company),("@id",input.Id))).Count>0,parcel=row.GetValueOrDefault("ParcaliEftHavale") is bool pv&&pv||!string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("ParcaliEftGuid")));var unmarkLegacy=input.Action=="unmark-legacy";if(unmarkLegacy)BankLiveContextRules.DemandLegacyUnmark(matched,cancelled,I(row,"EslenenBankaHareketId"),I(row,"EslenenBankaFisId"),parcel);else BankLiveMovementRules.ValidateStateChange(input.Action,matched,cancelled,linked,parcel);var values=new Dictionary<string,object?>();string message;
        // Legacy unmark clears the match flag and movement link but keeps EslenenBankaFisId. If
        // cancel or restore finds the row already in that state, it commits with no write or log.
        // Any other action counts as "mark" only when it equals "mark", so "unmark" sets Eslendi
        // false and resets the link to 0.
        if(unmarkLegacy){values["Eslendi"]=false;values["EslenenBankaHareketId"]=0;values["EsleyenKullanici"]=context.UserName+" · Web App";message="Eski ERP canlı hareketinin eşlendi işareti kaldırıldı; mali belge ve belge numarası korundu";}
        else switch(input.Action){case"cancel":case"restore":{bool x=input.Action=="cancel";if(cancelled==x){await t.CommitAsync(ct);return;}values["IptalEdildi"]=x;message=x?"Canlı banka hareketi iptal edildi":"Canlı banka hareketi iptalden geri alındı";break;}default:{bool x=input.Action=="mark";if(matched==x){await t.CommitAsync(ct);return;}values["Eslendi"]=x;values["EsleyenKullanici"]=context.UserName+" · Web App";if(!x)values["EslenenBankaHareketId"]=0;message=x?"Canlı banka hareketi eşlendi işaretlendi":"Canlı banka hareketi eşlenmedi işaretlendi";break;}}
        // If anything throws before CommitAsync, the transaction is disposed uncommitted, so the
        // write and the log entry stand or fall together.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,t,"BankaHareketCanliTempOb",timeout,ct),values,false);await SqlRecordWriter.Write(connection,t,"BankaHareketCanliTempOb","Id",input.Id,values,timeout,ct);await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,7,0,input.Id,message,false,ct);await t.CommitAsync(ct);
    }
    internal static string Currency(string? value)=>BankLiveDirectoryRules.Currency(value);
    internal static string Normalize(string? value)=>BankLiveMatchingRules.NormalizeCurrency(value);
    internal static string Text(string? value)=>BankLiveDirectoryRules.Currency(value);
    /// <summary>
    /// Reads at most two rows. Exactly one row is returned, while zero or several give null; for
    /// example, three rows yield two from Take(2), so the result is null.
    /// </summary>
    internal static Dictionary<string,object?>? UniqueSummary(IEnumerable<Dictionary<string,object?>> rows)=>rows.Take(2).ToArray() switch{[var row]=>row,_=>null};



    private sealed record PreparationCustomers(List<Dictionary<string,object?>> Rows,HashSet<string> OwnIbans);
}

/*
 * Builds the choice lists for report filter screens and computes a scope key for each report print
 * request. FilterOptions and ScopeKey both branch on the module and type numbers, and the first
 * matching branch wins. ScopeKey first calls Demand to resolve the caller's access. Most of its
 * branches then build the full print snapshot and pass it to AccountingVoucherStore.Version
 * together with the company key and user id. CodeScope turns the access codes into a parameterized
 * SQL predicate on whichever command it is given. Its prefix argument keeps those parameter names
 * apart from the parameters the caller has already added.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Allevik.Platform.Application;

using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader:IReportSnapshotSource
{
 /// <summary>
 /// Returns the risk analysis service held by the reader, or throws InvalidOperationException when
 /// none is present.
 /// </summary>
 RiskAnalysisService RiskAnalysis()=>riskAnalysis??throw new InvalidOperationException("Risk analiz servisi bulunamadı.");
 /// <summary>
 /// Same pattern as RiskAnalysis, for the cheque receipt service.
 /// </summary>
 ChequeReceiptService Cheques()=>cheques ?? throw new InvalidOperationException("Çek/senet bordro servisi bulunamadı.");
 internal static string CodeScope(SqlCommand command,string field,CustomerAccess access,string prefix)
 {if(access.Unrestricted)return "1=1";if(access.Codes.Count>500)throw new ErpAccessDeniedException();var names=access.Codes.Select((value,i)=>{var name="@"+prefix+i;command.Parameters.AddWithValue(name,value);return name;}).ToArray();
  // Rows with a null or empty code always pass. With an empty code list the IN clause is dropped,
  // so only those rows match.
  return $"({field} IS NULL OR {field}=N''"+(names.Length>0?$" OR {field} IN({string.Join(',',names)})":"")+")";}
 /// <summary>
 /// Cheque list, bank balance and books-bank modes are handed to their own option builders before
 /// any module-number check.
 /// </summary>
 internal async Task<object>FilterOptions(int module,int type,CancellationToken ct)
 {if(ChequeListReportRules.IsMode(module,type))return await ChequeListOptions(type,ct);
  if(BankBalanceMode(module,type))return await BankStatusOptions(ct);
  if(BooksBankMode(module,type))return await BooksBankOptions(module,type,ct);
  // The sensitive flag is true for an admin or when the user's GizliBelgeKullanimi column is a
  // true bool. Single throws unless exactly one user row is read.
  if(module==8){ReportDataCatalog.Mode(module,type);await menu.YukleAsync(ct);await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"4-1-12");using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);var rows=await SqlRowReader.Read(system,null,"SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id));var object_=await menu.FiiliGercekBelgeYapisiAsync(ct);return new{CustomerObject=object_,Sensitive=menu.AktifKullanici.Admin||rows.Single()["GizliBelgeKullanimi"] is bool b&&b};}
  // A one-day filter dated today is built only so that Demand can resolve access. Access is
  // checked before the company connection is used.
  var input=new ReportPrintFilter(module,type,0,false,null,1,DateOnly.FromDateTime(DateTime.Today),DateOnly.FromDateTime(DateTime.Today));var access=await Demand(input,ct);using var sql=menu.SirketBaglantisiOlustur();await sql.OpenAsync(ct);
  if(module==2)return new{CustomerObject=await menu.FiiliGercekBelgeYapisiAsync(ct)};
  // These modules get empty cash and project lists and a false customer object flag.
  if(module==1||module==3||module==11)return new{Cash=Array.Empty<object>(),Projects=Array.Empty<object>(),CustomerObject=false};
  // @company is added before CodeScope runs, and CodeScope's "cash" prefix cannot collide with it.
  using var command=new SqlCommand{Connection=sql,CommandTimeout=settings.CommandTimeoutSeconds};command.Parameters.AddWithValue("@company",menu.SirketNo);
  // TOP(1001) reads one row past the limit, so that more than 1000 visible cash boxes can be
  // detected without reading them all.
  command.CommandText="SELECT TOP(1001) k.ID id,k.KasaKodu code,k.Adi name FROM dbo.KasaKartlari k WHERE k.SirketKodu=@company AND "+CodeScope(command,"k.YetkiKodu",access,"cash")+" ORDER BY k.KasaKodu,k.ID";
  // Null codes and names become empty strings in the option list.
  var cash=new List<object>();using(var r=await command.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct))cash.Add(new{id=r.GetInt32(0),code=r.IsDBNull(1)?"":r.GetString(1),name=r.IsDBNull(2)?"":r.GetString(2)});
  // 1001 rows read means the limit was exceeded, and the request fails with status 409 instead of
  // returning a truncated list.
  if(cash.Count>1000)throw new CardRuleException("Rapor filtresi 1.000 kasa sınırını aşıyor; önce kasa rehberinden bir kasa seçin.",409);
  var projects=await SqlRowReader.Read(sql,null,"SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company ORDER BY Kodu,Id",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
  return new{Cash=cash,Projects=projects,CustomerObject=await menu.FiiliGercekBelgeYapisiAsync(ct)};
 }
 /// <summary>
 /// Removes the YazdirmaTarihi field from every row of the TabloBaslik table, so that field cannot
 /// change the key. All other tables stay as they are. Company key, company id, user, type,
 /// document id and budget movement ids are hashed with the snapshot.
 /// </summary>
 internal string BudgetDesignerScope(ReportPrintFilter input,ReportDataSnapshot snapshot)
 {var neutral=snapshot.Tables.Select(table=>table.Name!="TabloBaslik"?table:table with{Rows=[.. table.Rows.Select(row=>row.Where(field=>field.Key!="YazdirmaTarihi").ToDictionary())]}).ToArray();
  return AccountingVoucherStore.Version(new{CompanyKey=menu.SirketNo,CompanyId=menu.AktifSirket.Id,UserId=menu.AktifKullanici.Id,input.Type,input.DocumentId,input.BudgetMovementIds,Snapshot=snapshot with{Tables=neutral}});
 }
 /// <summary>
 /// Demand runs first, so an access failure throws before any report is built. Narrow checks must
 /// stay above broad ones. For example, module 19 type 7 precedes module 19, module 9 types 5, 6,
 /// 7, 11, 12 and 13 precede module 9, and module 2 types 1, 7 and 10 precede module 2.
 /// </summary>
 internal async Task<string>ScopeKey(ReportPrintFilter input,CancellationToken ct)
 {var access=await Demand(input,ct);
  // The weighbridge mode is hashed next to the snapshot, so prints that differ only in that mode
  // get different keys.
  if(input.Module==19&&input.Type==7)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,input.WeighbridgeMode,Snapshot=await WeighbridgePrint(input,ct)});
  if(OperationalWorkOrderMode(input))return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await OperationalWorkOrderPrint(input,ct)});
  if(AccountingTransferPrint.IsMode(input.Module,input.Type))return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=(await TransferPrint(input,ct)).Item2});
  if(input.Module==9&&(input.Type==11||input.Type==12))return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await TreeWorkOrderPrint(input,ct)});
  if(input.Module==9&&(input.Type==6||input.Type==13))return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await WorkOrderPrint(input,ct)});
  // Here and in several branches below, the print result is hashed directly without adding the
  // company key or user id.
  if(input.Module==9&&input.Type==5)return AccountingVoucherStore.Version(await costing.Print(input,ct));
  if(input.Module==9&&input.Type==7)return AccountingVoucherStore.Version(await productions.Print(input,ct));
  if(input.Module==9)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await production.Print(input,catalog,ct)});
  if(input.Module==45)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await restaurant.Snapshot(input,ct)});
  if(input.Module==3&&input.Type==104)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await ReceivedOrderPrint(input,ct)});
  if(input.Module==3&&input.Type==203)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await InvoiceReports().Print(input,ct)});
  if(input.Module==26)return AccountingVoucherStore.Version(new{menu.SirketNo,CompanyId=menu.AktifSirket.Id,UserId=menu.AktifKullanici.Id,Snapshot=await SalesContractPrint(input,ct)});
  if(input.Module==30)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await SlaughterPrint(input,ct)});
  if(input.Module==24&&input.Type==7)return AccountingVoucherStore.Version(await FinancePrint(input,ct));
  if(WarehousePrintMode(input))return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await WarehousePrint(input,access,ct)});
  if(input.Module==10)return AccountingVoucherStore.Version(new{menu.SirketNo,CompanyId=menu.AktifSirket.Id,UserId=menu.AktifKullanici.Id,Snapshot=await FixedAssetPrint(input,ct)});
  if(input.Module==39)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await CooperativePrint(input,ct)});
  if(input.Module==38)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await DekontPrintService().Print(input,ct)});
  // Budget prints use BudgetDesignerScope, which removes the YazdirmaTarihi field from the
  // TabloBaslik table before hashing.
  if(input.Module==34)return BudgetDesignerScope(input,await BudgetPrint(input,ct));
  if(input.Module==18)return AccountingVoucherStore.Version(new{menu.SirketNo,CompanyId=menu.AktifSirket.Id,UserId=menu.AktifKullanici.Id,Snapshot=await PersonnelPrint(input,ct)});
  if(input.Module==99&&input.Type==102)return AccountingVoucherStore.Version(await IncomeService().Print(input,ct));
  if(TrialMode(input.Module,input.Type))return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=(await TrialPrint(input,ct)).Snapshot});
  if(input.Module==11&&input.Type==7)return AccountingVoucherStore.Version(new{menu.SirketNo,CompanyId=menu.AktifSirket.Id,UserId=menu.AktifKullanici.Id,Snapshot=await Statements().Read(input,ct)});
  if(input.Module==11&&input.Type==10)return AccountingVoucherStore.Version(new{menu.SirketNo,CompanyId=menu.AktifSirket.Id,UserId=menu.AktifKullanici.Id,Snapshot=await BalancePlanReport(input,ct)});
  if(input.Module==11&&input.Type==12)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await BalanceService().Print(BalancePrintInput(input),ct)});
  if(ChequeListReportRules.IsMode(input.Module,input.Type))return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await ChequeList(input,access,ct)});
  if(BankBalanceMode(input.Module,input.Type))return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await BankStatus(input,access,ct)});
  if(BooksBankMode(input.Module,input.Type))return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await BooksBank(input,access,ct)});
  if(input.Module==7&&input.Type==3)return AccountingVoucherStore.Version(await BankVouchers().VoucherPrint(input,ct));
  if(input.Module==22)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await ExportPrint(input,access,ct)});
  if(input.Module==33)return AccountingVoucherStore.Version(await MobileCollectionReport(input,access,ct));
  if(input.Module==46)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await RiskAnalysis().Report(input,ct)});
  // Any request carrying a customer menu is keyed from the menu report here. This happens before
  // the guide-report and module 2, 1, 8 and later branches are checked.
  if(input.CustomerMenu!=null)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await MenuReports().Print(input.CustomerMenu,ct)});
  if(CustomerGuideReportService.PrintMode(input.Module,input.Type) is not null)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=(await GuideReports().Read(CustomerGuideReportService.Filter(input),ct)).Snapshot});
  if(input.Module==2&&input.Type==1){var day=await statements.Report(input,catalog,ct);return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=day});}
  if(input.Module==2&&input.Type==7){var day=await CustomerMovementReceipt(input,access,ct);return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=day});}
  if(input.Module==2&&input.Type==10){var day=await CustomerVoucherPrint(input,access,ct);return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=day});}
  if(input.Module==2)return await CollectionScopeKey(input,ct);
  if(input.Module==1)return await MaterialScopeKey(input,access,ct);
  // CompanyCardStatement is awaited only for its checks and its result is discarded. The key comes
  // from the entity id and the access lists, not from report data.
  if(input.Module==8){await CompanyCardStatement(input,access,ct);return AccountingVoucherStore.Version(new{menu.SirketNo,menu.AktifSirket.Id,UserId=menu.AktifKullanici.Id,EntityId=input.DocumentId,access.Unrestricted,access.Departments,access.Codes,access.HiddenTypes});}
  if(input.Module==19)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await LotPrint(input,access,ct)});
  if(input.Module==6)return AccountingVoucherStore.Version(await ChequeReport(input,ct));
  if(input.Module==14)return AccountingVoucherStore.Version(new{menu.SirketNo,UserId=menu.AktifKullanici.Id,Snapshot=await QuotePrint(input,ct)});
  if(input.Module==5)return await OrderPrintScope(input,ct);
  if(input.Module==3&&(input.Type==1||input.Type==2))return await InvoicePrintScope(input,ct);
  if(input.Module==3)return await DispatchPrintScope(input,ct);
  // Remaining module 11 requests are keyed by document id and access lists without building a
  // report.
  if(input.Module==11)return AccountingVoucherStore.Version(new{menu.SirketNo,menu.AktifSirket.Id,UserId=menu.AktifKullanici.Id,EntityId=input.DocumentId,access.Unrestricted,access.Departments,access.Codes});
  // Fallback path: the request must name at least one cash box. A null or empty list is rejected.
  if(input.CashIds is not {Length:>0})throw new ArgumentException("Yazdırılacak kasaları seçin.");
  using var sql=menu.SirketBaglantisiOlustur();await sql.OpenAsync(ct);
  using var command=new SqlCommand{Connection=sql,CommandTimeout=settings.CommandTimeoutSeconds};
  // Distinct makes the expected count match the database count. For example, ids 5, 5, 7 give @id0
  // and @id1, and the query must count 2.
  var ids=input.CashIds.Distinct().Select((value,i)=>{var name="@id"+i;command.Parameters.AddWithValue(name,value);return name;}).ToArray();
  // The "code" prefix keeps CodeScope's parameters apart from the @id parameters; "id" would clash
  // with @id0.
  command.Parameters.AddWithValue("@company",menu.SirketNo);command.CommandText="SELECT COUNT(*) FROM dbo.KasaKartlari k WHERE k.SirketKodu=@company AND k.ID IN("+string.Join(',',ids)+") AND "+CodeScope(command,"k.YetkiKodu",access,"code");
  // A smaller count means some id is missing, belongs to another company, or falls outside the
  // caller's codes. Any of these denies access.
  var same=await command.ExecuteScalarAsync(ct);if(Convert.ToInt32(same)!=ids.Length)throw new ErpAccessDeniedException();
  // The access lists are sorted before serialization, so the same rights in any order give the
  // same key. The result is the uppercase hex of a SHA-256 hash, 64 characters long.
  return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{access.Unrestricted,Codes=access.Codes.Order(),Departments=access.Departments.Order(),Types=access.HiddenTypes.Order()})));
 }
}

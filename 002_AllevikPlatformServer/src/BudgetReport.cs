/*
 * Serves the budget report endpoints. Each route calls BudgetReportService, which first checks
 * read permission through BudgetService.Access using a code chosen by report kind. Target reports
 * then go to BudgetService's store, while options and income data go to BudgetReportStore. Income
 * data is read inside one serializable transaction and rejected as a whole if it touches hidden
 * documents or departments outside the caller's scope. It is then passed to
 * BudgetIncomeCalculation and flattened into dictionaries. Target output renders rows through an
 * IReportRenderer template into PDF or XLSX bytes.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using Allevik.Platform.Application.IncomeStatement;
using static Allevik.Platform.Server.BudgetService;
namespace Allevik.Platform.Server;
internal sealed class BudgetReportService(FormMenu menu,ErpDatabaseSettings settings,BudgetService budgets,IncomeStatementStore income)
{
 internal async Task<object> Options(string kind,CancellationToken ct)
 {
  // The kind is checked before Access, so an unknown kind fails without any permission lookup.
  if(kind is not("income" or "targets" or "customer-targets"))throw new ArgumentException("Bütçe rapor türü geçersiz.");
  // Each kind maps to its own permission code; "targets" takes the final fallback.
  var ctx=await budgets.Access(kind=="income"?"34-2-004":kind=="customer-targets"?"34-2-006":"34-2-001","Oku",ct);
  return await new BudgetReportStore(menu,settings,income).Options(kind,ctx,ct);
 }
 internal async Task<object> Targets(BudgetTargetFilter filter,CancellationToken ct)
 {
  // The Customer flag picks the permission code, so the customer-target routes are checked against
  // a different code than plain targets.
  var context=await budgets.Access(filter.Customer?"34-2-006":"34-2-001","Oku",ct);
  await using var connection=menu.SirketBaglantisiOlustur();
  await connection.OpenAsync(ct);
  return await budgets.Store(connection,context).TargetReport(filter,ct);
 }
 internal async Task<object> Income(BudgetIncomeFilter filter,CancellationToken ct)
 {
  // Validate runs before the permission check, so a malformed filter fails first.
  filter.Validate();
  var ctx=await budgets.Access("34-2-004","Oku",ct);
  var data=await new BudgetReportStore(menu,settings,income).ReadIncome(filter,ctx,ct);
  var rows=new BudgetIncomeCalculation(filter,data.Journals,data.Snapshot,ct).Calculate();
  // Ids are 1-based row positions. Each row's properties are copied by reflection, and each key is
  // the property name with its first letter lowercased, so "NetSales" becomes "netSales".
  return new{year=filter.Year,columns=rows.Select((r,i)=>{var d=new Dictionary<string,object?>{["id"]=i+1};
   // Decimals are sent as invariant-culture strings, so 1234.5 becomes "1234.5" whatever the
   // server culture; other values pass through unchanged.
   foreach(var p in r.GetType().GetProperties()){var v=p.GetValue(r);d[char.ToLowerInvariant(p.Name[0])+p.Name[1..]]=v is decimal m?m.ToString(System.Globalization.CultureInfo.InvariantCulture):v;}
   return d;})};
 }
 internal async Task<byte[]> TargetOutput(BudgetTargetFilter filter,string format,IReportRenderer renderer,CancellationToken ct)
 {
  // Only pdf or xlsx with Output "report" is accepted, and this is checked before any permission
  // or database work.
  if(format is not("pdf" or "xlsx") || filter.Output!="report")throw new ArgumentException("Hedef raporu çıktı biçimi geçersiz.");
  var ctx=await budgets.Access(filter.Customer?"34-2-006":"34-2-001","Oku",ct);
  await using var connection=menu.SirketBaglantisiOlustur();
  await connection.OpenAsync(ct);
  var rows=await budgets.Store(connection,ctx).TargetRows(filter,ct);
  var snapshot=BudgetTargetPrint.Snapshot(filter.GroupBy,rows,filter.Customer);
  // The snapshot's ReportClass selects the template, which must pass ValidateLayout before
  // rendering.
  var definition=ReportLayoutService.ValidateLayout(await renderer.Template(snapshot.ReportClass,ct));
  return await renderer.Render(definition,snapshot,format,1,ct);
 }
 internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
 {
  // The customer routes force Customer=true with "with", so whatever the client sent for that flag
  // is ignored.
  app.MapPost("/api/budget-reports/customer-targets",(BudgetTargetFilter input,BudgetReportService s,CancellationToken ct)=>BudgetService.Result(()=>s.Targets(input with{Customer=true},ct)));
  app.MapPost("/api/budget-reports/customer-targets/output/{format}",(string format,BudgetTargetFilter input,BudgetReportService s,IReportRenderer renderer,CancellationToken ct)=>BudgetService.Execute(async()=>{var bytes=await s.TargetOutput(input with{Customer=true},format,renderer,ct);
   // TargetOutput already limits format to pdf or xlsx, so the non-pdf branch always yields the
   // spreadsheet content type.
   return Results.File(bytes,format=="pdf"?"application/pdf":"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet","cari-satis-hedef-raporu."+format);}));
  app.MapGet("/api/budget-reports/{kind}/options",(string kind,BudgetReportService s,CancellationToken ct)=>BudgetService.Result(()=>s.Options(kind,ct)));
  app.MapPost("/api/budget-reports/targets",(BudgetTargetFilter input,BudgetReportService s,CancellationToken ct)=>BudgetService.Result(()=>s.Targets(input,ct)));
  app.MapPost("/api/budget-reports/income",(BudgetIncomeFilter input,BudgetReportService s,CancellationToken ct)=>BudgetService.Result(()=>s.Income(input,ct)));
  app.MapPost("/api/budget-reports/targets/output/{format}",(string format,BudgetTargetFilter input,BudgetReportService s,IReportRenderer renderer,CancellationToken ct)=>BudgetService.Execute(async()=>{var bytes=await s.TargetOutput(input,format,renderer,ct);
   return Results.File(bytes,format=="pdf"?"application/pdf":"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet","satis-hedef-raporu."+format);}));
 }
}
internal sealed class BudgetReportStore(FormMenu menu,ErpDatabaseSettings settings,IncomeStatementStore income)
{
 internal async Task<object> Options(string kind,BudgetContext context,CancellationToken ct)
 {
  await using var connection=menu.SirketBaglantisiOlustur();
  await connection.OpenAsync(ct);
  if(kind=="income")
  {
   var options=await income.Options(context.Access,ct);
   await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
   // The scope returns SQL predicate text for alias p, which is concatenated into the query. The
   // company, access codes and departments are supplied as parameters, with codes and departments
   // serialized as JSON arrays.
   var scope=await new SqlFinancialReportScope(connection,tx,context.Access,settings.CommandTimeoutSeconds).Where("ProjeKodlari","p",ct);
   var projects=await SqlRowReader.Read(connection,tx,
    "SELECT p.Id id,p.Kodu code,p.Adi name FROM dbo.ProjeKodlari p WHERE "+scope+" ORDER BY p.Kodu",
    settings.CommandTimeoutSeconds,ct,("@company",context.Company),("@codes",JsonSerializer.Serialize(context.Access.Codes)),("@departments",JsonSerializer.Serialize(context.Access.Departments)));
   await tx.CommitAsync(ct);
   return new{options,projects};
  }
  if(kind=="customer-targets")
  {
   await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
   var customers=await new BudgetStore(connection,context,settings.CommandTimeoutSeconds).CustomerChoices(tx,ct);
   await tx.CommitAsync(ct);
   // Year and month default to the server's current date. Only choices whose "active" value is the
   // boolean true are kept.
   return new{year=DateTime.Today.Year,month=DateTime.Today.Month,salespeople=customers.Where(p=>p["active"] is true)};
  }
  if(kind=="targets")
  {
   var year=DateTime.Today.Year;var month=DateTime.Today.Month;
   // This branch reads active salespeople for the company on the bare connection, without a
   // transaction.
   var salespeople=await SqlRowReader.Read(connection,null,"SELECT Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND Aktif=1 ORDER BY Kodu",settings.CommandTimeoutSeconds,ct,("@company",context.Company));
   return new{year,month,salespeople};
  }
  // Reached only for kinds outside the three handled above.
  throw new ArgumentException("Bütçe rapor türü geçersiz.");
 }
 internal async Task<(IncomeSnapshot Snapshot,BudgetIncomeJournal[] Journals)> ReadIncome(BudgetIncomeFilter filter,BudgetContext context,CancellationToken ct)
 {
  await using var connection=menu.SirketBaglantisiOlustur();
  await connection.OpenAsync(ct);
  await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // The snapshot, project list and journals are all read in the same serializable transaction, so
  // they reflect one consistent state.
  var snapshot=await income.ReadSnapshot(new IncomeStatementFilter(filter.Year,filter.Categories,filter.Warehouses,filter.Cost,1,0,false,new decimal[12]),context.Access,connection,tx,ct);
  var projects=snapshot.ProjeKodlari.Select(p=>p.Id).ToHashSet();
  // Every requested project must belong to the snapshot's projects, and with AllProjects the
  // selection must equal that set exactly. For example, with projects {1,2}, a request of [1] with
  // AllProjects set is rejected, and [3] is always rejected.
  if(filter.Projects.Any(id=>!projects.Contains(id)) || (filter.AllProjects && !projects.SetEquals(filter.Projects)))throw new ArgumentException("Proje seçimi geçerli şirket/kullanıcı kapsamıyla uyuşmuyor.");
  if(!context.CanHidden)
  {
   // For users without hidden rights, a single hidden document row for the company dated before
   // the bound denies the whole report.
   var hidden=await SqlRowReader.Read(connection,tx,"SELECT TOP(1) ID FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND GizliBelge=1 AND Tarih<@end",settings.CommandTimeoutSeconds,ct,("@company",context.Company),("@end",new DateTime(filter.Year+1,1,2)));
   if(hidden.Count>0)throw new ErpAccessDeniedException();
  }
  var rows=await SqlRowReader.Read(connection,tx,"SELECT p.Kod,d.Tarih,d.Tutar,d.Borc,d.Alacak,d.ProjeKoduId,d.BolumKodu,d.GizliBelge,f.BolumKodu HeaderDepartment,f.GizliBelge HeaderHidden FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId LEFT JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@end",settings.CommandTimeoutSeconds,ct,("@company",context.Company),("@from",new DateTime(filter.Year,1,1)),("@end",new DateTime(filter.Year+1,1,1)));
  // The report is denied outright rather than filtered. This happens if any journal row is hidden
  // at detail or header level for a user without hidden rights, or, for restricted users, if its
  // detail or header department is not in the allowed departments.
  if(rows.Any(r=>{if(!context.CanHidden && (r["GizliBelge"] is true || r["HeaderHidden"] is true))return true;return !context.Access.Unrestricted && (!context.Access.Departments.Contains(Convert.ToString(r["BolumKodu"])) || !context.Access.Departments.Contains(Convert.ToString(r["HeaderDepartment"])));}))throw new ErpAccessDeniedException();
  // Borc and Alacak become null when the column value is not a decimal.
  var journals=rows.Select(r=>new BudgetIncomeJournal(Convert.ToString(r["Kod"]),Convert.ToDateTime(r["Tarih"]),r["Borc"] as decimal?,r["Alacak"] as decimal?,BudgetStore.N(r,"Tutar"),r["ProjeKoduId"] as int?)).ToArray();
  // Commit happens only after every access check has passed.
  await tx.CommitAsync(ct);return (snapshot,journals);
 }
}

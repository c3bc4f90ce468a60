/*
 * Drains a SQL outbox of queued mail jobs in the background every 15 seconds, building a PDF for
 * each job and sending it by SMTP. Each pass opens the system database, holds a session lease for
 * the whole batch, moves stale sends to Unknown, then takes jobs one at a time in Id order. A job
 * moves from Pending to Preparing to Sending, and State records each step. After a crash or
 * shutdown, the next pass can tell how far the job got. A job found still in Sending is set to
 * Unknown rather than resent.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;internal sealed class MailOutboxWorker(ErpDatabaseSettings settings, SqlCompanyCatalog companies,IConfiguration configuration,IWebHostEnvironment environment,MailAudit audit,ILogger<MailOutboxWorker> logger):BackgroundService
{private readonly ErpDatabaseSettings settings=settings;private readonly SqlCompanyCatalog companies=companies;private readonly IConfiguration configuration=configuration;private readonly IWebHostEnvironment environment=environment;private readonly MailAudit audit=audit;private readonly ILogger<MailOutboxWorker> logger=logger;
/// <summary>
/// Work is skipped while settings are unconfigured or Platform:ForceDemo is true, but the 15-second
/// wait still runs. Other errors are logged by type and SQL error number only, and the loop goes
/// on.
/// </summary>
protected override async Task ExecuteAsync(CancellationToken stoppingToken){while(!stoppingToken.IsCancellationRequested){if(settings.Configured&&!configuration.GetValue<bool>("Platform:ForceDemo")){try{await Process(stoppingToken);}catch(OperationCanceledException)when(stoppingToken.IsCancellationRequested){break;}catch(Exception error){logger.LogWarning("Web App: Mail görevleri bekliyor. ErrorType={ErrorType} SqlNumber={SqlNumber}",error.GetType().Name,(error as SqlException)?.Number);}}try{await Task.Delay(TimeSpan.FromSeconds(15),stoppingToken);}catch(OperationCanceledException){break;}}}
/// <summary>
/// A CardRuleException from Acquire ends the pass quietly. The lease is released when the method
/// returns.
/// </summary>
internal async Task Process(CancellationToken ct){using var system=new SqlConnection(settings.SystemConnectionString);await system.OpenAsync(ct);SqlSessionLease lease;try{lease=await SqlSessionLease.Acquire(system,"Web App:MailOutboxWorker",ct);}catch(CardRuleException){return;}await using var release=lease;
// Rows with no payload that have sat in Sending for more than ten minutes become Unknown, since
// SMTP acceptance can no longer be checked.
using(var recover=new SqlCommand("UPDATE dbo.WebMailOutbox SET Status='Unknown',Detail=N'Önceki SMTP denemesinin sonucu doğrulanamadı.' WHERE Payload IS NULL AND Status='Sending' AND AttemptAt<DATEADD(minute,-10,SYSUTCDATETIME())",system){CommandTimeout=settings.CommandTimeoutSeconds})await recover.ExecuteNonQueryAsync(ct);
// At most 20 jobs per pass. Each round re-queries the lowest open Id, so a job whose status
// changed drops out. A job left in Preparing is picked up again.
for(var i=0;i<20&&!ct.IsCancellationRequested;i++){var rows=await SqlRowReader.Read(system,null,"SELECT TOP(1) * FROM dbo.WebMailOutbox WHERE Payload IS NOT NULL AND Status IN('Pending','Preparing','Sending') ORDER BY Id",settings.CommandTimeoutSeconds,ct);var job=rows.SingleOrDefault();if(job==null)break;var id=Convert.ToInt64(job["Id"]);
// Sending here means an earlier attempt may already have reached SMTP, so the job is not sent
// again.
if((string)job["Status"]=="Sending"){await State(system,id,"Unknown","Önceki SMTP denemesinin sonucu doğrulanamadı; otomatik tekrar yapılmadı.",ct);continue;}
// Set before any ERP or PDF work, so the catch below can tell a preparation failure from a sending
// failure.
await State(system,id,"Preparing","PDF hazırlanıyor.",ct);
// Shared SMTP settings are used when membership.local.json is active, otherwise the ERP's own.
// Sending is written just before the send. The catch rereads the status: Preparing with shutdown
// returns to Pending, other Preparing failures become Failed, and Sending becomes Unknown. These
// updates use CancellationToken.None so they still land during shutdown.
try{var company=Convert.ToInt32(job["CompanyId"]);var work=System.Text.Json.JsonSerializer.Deserialize<MailWork>((byte[])job["Payload"])??throw new ArgumentException();var connection=await companies.ResolveAsync(company,ct);using var erp=new SqlConnection(connection.Item1);await erp.OpenAsync(ct);var pdf=await Pdf(erp,system,company,connection.Item2,work,job,ct);var sharedSettings=MembershipConfiguration.Load(Path.Combine(environment.ContentRootPath,"membership.local.json"),false).Active?await ErpMailSettings.Shared(settings,ct):null;var smtp=sharedSettings==null?await ErpMailSettings.Read(erp,settings.CommandTimeoutSeconds,ct):ErpMailSettings.FromRow(sharedSettings);var recipients=ReportMailTransport.Parse((string)job["Recipient"]);await State(system,id,"Sending","SMTP gönderimi sürüyor.",ct);using(MailAudit.Scope(new MailAuditContext(company,Convert.ToInt32(job["UserId"]),(string)job["Operation"],work.SourceId,work.Number,(string)job["CustomerCode"],(string)job["CustomerName"],id))){await new ReportMailTransport(configuration,null,audit).SendAttachments(smtp,recipients,CompanyMailService.Options[work.Kind]+" · "+work.Number,"Sayın "+(string)job["CustomerName"]+",\nBelgeniz ekte sunulmuştur.",[new ReportMailAttachment("Belge.pdf",pdf,"pdf")],ct);}}catch(Exception error){var current=await SqlRowReader.Read(system,null,"SELECT Status FROM dbo.WebMailOutbox WHERE Id=@id",settings.CommandTimeoutSeconds,CancellationToken.None,("@id",id));var status=(string?)current.Single()["Status"];if(error is OperationCanceledException&&ct.IsCancellationRequested&&status=="Preparing")await State(system,id,"Pending","PDF hazırlığı kapanış nedeniyle bekliyor.",CancellationToken.None);else if(status=="Preparing")await State(system,id,"Failed",error is CardRuleException safe?SafePreparationError(safe):"PDF/ERP mail bağlantısı hazırlanamadı. İlgili kaydı ve ERP bağlantı tanımlarını kontrol edin.",CancellationToken.None);else if(status=="Sending")await State(system,id,"Unknown","SMTP kabulü doğrulanamadı. Otomatik tekrar yapılmadı.",CancellationToken.None);}}}
/// <summary>
/// A 404 (source document gone) gets its own text, and any other status gets a general one. The
/// exception message is never stored.
/// </summary>
static string SafePreparationError(CardRuleException error)=>error.Status==404?"Kaynak belge bulunamadı veya artık gönderim kapsamında değil.":"PDF hazırlanamadı. Belge arşivini ve ERP bağlantı tanımlarını kontrol edin.";
/// <summary>
/// AttemptAt is stamped only on the move to Sending. The ten-minute recovery check in Process
/// measures from this time.
/// </summary>
async Task State(SqlConnection c,long id,string status,string detail,CancellationToken ct){using var q=new SqlCommand("UPDATE dbo.WebMailOutbox SET Status=@status,Detail=@detail,AttemptAt=CASE WHEN @status='Sending' THEN SYSUTCDATETIME() ELSE AttemptAt END WHERE Id=@id",c){CommandTimeout=settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@status",status);q.Parameters.AddWithValue("@detail",detail);await q.ExecuteNonQueryAsync(ct);}
/// <summary>
/// Receipt kinds get a generated receipt. Other kinds load an archived e-document from the company
/// database, but only if GibeGonderildi=1, and check it against the job's number and UUID.
/// </summary>
async Task<byte[]> Pdf(SqlConnection c,SqlConnection system,int company,string code,MailWork work,Dictionary<string,object?> job,CancellationToken ct){
// The company title comes from dbo.Sirketler by company id, with an empty string used when it is
// null.
if(work.Kind is "cash" or "card" or "cheque" or "note"){var s=(await SqlRowReader.Read(system,null,"SELECT TicariUnvani FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",company))).Single();return await HtmlPdfRenderer.Render(ReceiptHtml(work,Convert.ToString(s["TicariUnvani"])??"",(string)job["CustomerCode"]!,(string)job["CustomerName"]!),configuration,ct);}
// The table name must be one of five fixed names, because it is concatenated into the next query.
if(work.Table is not("Efaturalar" or "EIrsaliyeler" or "EMustahsilMakbuzu" or "EAdisyon" or "ESerbestMeslekMakbuzu"))throw new ArgumentException();var table=work.Table;
var rows=await SqlRowReader.Read(c,null,"SELECT * FROM dbo.["+table+"] WHERE SirketKodu=@company AND UUID=@uuid AND GibeGonderildi=1",settings.CommandTimeoutSeconds,ct,("@company",code),("@uuid",work.Uuid));
// The number column depends on the table: FaturaNo, IrsaliyeNo, or No. A mismatch with the job's
// number gives 409.
var doc=rows.SingleOrDefault()??throw new CardRuleException("Kaynak belge bulunamadı.",404);var numberColumn=table=="Efaturalar"?"FaturaNo":table=="EIrsaliyeler"?"IrsaliyeNo":"No";if(Convert.ToString(doc.GetValueOrDefault(numberColumn))!=work.Number)throw new CardRuleException("Belge numarası görev kaydıyla uyuşmuyor.",409);
// Invoices need a non-empty XmlUbl that unpacks to exactly one XML document whose UUID and number
// both match the job.
if(table=="Efaturalar"){var raw=doc.GetValueOrDefault("XmlUbl") as byte[];if(raw is not{Length:>0})throw new CardRuleException("UBL yok.",409);var xml=IncomingInvoiceUbl.Unpack(raw).Single();var b=IncomingInvoiceUbl.Parse(xml);if(b.Uuid!=work.Uuid||b.Number!=work.Number)throw new CardRuleException("UBL kimliği uyuşmuyor.",409);return await HtmlPdfRenderer.Render(IncomingInvoiceViewer.Render(xml,false),configuration,ct);}
if(table=="EIrsaliyeler")return await HtmlPdfRenderer.Render(ElectronicDispatchService.RenderArchive(doc),configuration,ct);
// A stored Pdf is returned directly. Otherwise XmlUbl is loaded, its UUID is checked, and it is
// rendered as HTML to PDF. If neither exists, the next line gives 409.
var file=doc.GetValueOrDefault("Pdf") as byte[];if(file is{Length:>0})return ElectronicToolsService.ReceiptContent(file,"pdf");var xmlBytes=doc.GetValueOrDefault("XmlUbl") as byte[];if(xmlBytes is{Length:>0}){var content=ElectronicToolsService.ReceiptContent(xmlBytes,"xml");var b=IncomingInvoiceUbl.Load(content);if(b.Root?.Element(IncomingInvoiceUbl.Cbc+"UUID")?.Value!=work.Uuid)throw new CardRuleException("UBL kimliği uyuşmuyor.",409);return await HtmlPdfRenderer.Render(ElectronicToolsService.ReceiptHtml(content,work.Number),configuration,ct);}
throw new CardRuleException("Belge dosyası arşivde bulunamadı.",409);}
/// <summary>
/// Text values pass through Esc. The amount uses tr-TR N2, so 1234.5 becomes "1.234,50". A null
/// Date leaves the cell empty.
/// </summary>
internal static string ReceiptHtml(MailWork work,string company,string code,string name){var culture=System.Globalization.CultureInfo.GetCultureInfo("tr-TR");return"<!doctype html><html lang='tr'><meta charset='utf-8'><title>Bilgilendirme Makbuzu</title><style>body{font:14px Arial;margin:40px;color:#172b42}h1{font-size:24px}table{width:100%;border-collapse:collapse}td,th{padding:12px;border:1px solid #ccd5df;text-align:left}footer{margin-top:40px;border-top:1px solid #ccd5df;padding-top:12px}</style><h1>"+Esc(company)+"</h1><h2>"+Esc(CompanyMailService.Options[work.Kind])+"</h2><table><tr><th>İşlem No</th><td>"+Esc(work.Number)+"</td></tr><tr><th>Tarih</th><td>"+Esc(work.Date?.ToString("dd.MM.yyyy",culture))+"</td></tr><tr><th>Cari</th><td>"+Esc(code+" · "+name)+"</td></tr><tr><th>Tutar</th><td>"+work.Amount.ToString("N2",culture)+" "+Esc(work.Currency)+"</td></tr></table><p>Bilgilendirme makbuzudur.</p><footer>Hata ve yanlış işlemler müstesna.</footer></html>";}
/// <summary>
/// Null becomes an empty string, so a missing value renders as nothing.
/// </summary>
internal static string Esc(string? s)=>System.Net.WebUtility.HtmlEncode(s??"");}

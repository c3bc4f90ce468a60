/*
 * Loads, prices and edits one job-offer record (header, detail lines, service materials, stages,
 * documents and images) for the current company and user context. Graph reads all of these,
 * checking access on each row, and condenses them into one version hash. Open sends that version
 * to the client, and FileChange, DeleteLine and Save each reread the graph in a serializable
 * transaction and reject the call with 409 when the client's version no longer matches. Calculate
 * prices a line and returns a protected proof for the client to send back. Each write records a
 * business-log entry, reads the graph again, runs the caller's revalidate callback and then
 * commits, so a failure at any step leaves the transaction uncommitted.
 */
using System.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using System.Globalization;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed partial class LantekNewEditorStore(SqlConnection db, IntegrationImportContext context, int timeout, IDataProtector protector)
{
 static string S(IReadOnlyDictionary<string, object?> row, string key) => OrderImportService.Text(row, key);
 static int I(IReadOnlyDictionary<string, object?> row, string key) => OrderImportService.Int(row, key);
 static decimal N(IReadOnlyDictionary<string, object?> row, string key) => OrderImportService.Num(row, key);
 /// <summary>
 /// Returns null both when the key is absent and when the stored value is null; otherwise the value
 /// goes through Convert.ToDecimal.
 /// </summary>
 static decimal? Dec(IReadOnlyDictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is { } value ? Convert.ToDecimal(value) : null;
 static string Hash(object? value) => AccountingVoucherStore.Version(value);
 /// <summary>
 /// Returns null when the row has no Tutar value or when the totals calculation throws an
 /// ArithmeticException, so one bad row does not stop Open from listing the other lines.
 /// </summary>
 static LantekNewPriceTotals? RowTotals(Dictionary<string, object?> row) { if (row.GetValueOrDefault("Tutar") is null) return null; try { return LantekNewPricingRules.Totals([new(N(row, "Tutar"), N(row, "KdvOrani"), N(row, "TevkifatOran"))]); } catch (ArithmeticException) { return null; } }
 /// <summary>
 /// A zero quantity throws DivideByZeroException, which is an ArithmeticException, so it yields
 /// null instead of failing. For example, 100/4 gives 25 and 100/0 gives null.
 /// </summary>
 static decimal? UnitPrice(decimal amount, decimal quantity) { try { return amount / quantity; } catch (ArithmeticException) { return null; } }
 Task<List<Dictionary<string, object?>>> Read(SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
  => SqlRowReader.Read(db, t, sql, timeout, ct, args);
 /// <summary>
 /// The row must carry the context's company code and pass the shared access rule. The customer
 /// flag selects the customer variant of that rule. A failure is reported as access denied.
 /// </summary>
 void Allowed(Dictionary<string, object?> row, bool customer = false) { if (S(row, "SirketKodu") != context.Company || !OrderImportService.Allowed(row, context.Access, customer)) throw new ErpAccessDeniedException(); }

 async Task<Dictionary<string, object?>> Header(int id, SqlTransaction? t, CancellationToken ct)
 {
  // Inside a transaction the header row stays update-locked until commit, so two concurrent edits
  // of the same offer run one after the other. Reads without a transaction take no lock hint.
  var lock_ = t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
  // A missing row and a row from another company both surface as access denied, so a caller cannot
  // tell them apart.
  var row = (await Read(t, $"SELECT * FROM dbo.IsTanimlari {lock_} WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
  Allowed(row);
  // Only records with a Lantek job reference, Teklif set to true and Turu 1 may be opened in this
  // editor. Anything else gets 409.
  if (string.IsNullOrEmpty(S(row, "LantekJobref")) || row.GetValueOrDefault("Teklif") is not true || I(row, "Turu") != 1) throw new CardRuleException("Bu kayıt Lantek Yeni iş teklifi düzenleme moduna uygun değil.", 409);
  var customerId = I(row, "CariHesapId");
  // The linked customer must pass the customer access rule. A customer id that matches no row is
  // accepted silently.
  if (customerId > 0) { var customer = (await Read(t, "SELECT * FROM dbo.Cariler WHERE CariId=@id", ct, ("@id", customerId))).SingleOrDefault(); if (customer is not null) Allowed(customer, true); }
  return row;
 }
 async Task<LantekNewEditorGraph> Graph(int id, SqlTransaction? t, CancellationToken ct)
 {
  var header = await Header(id, t, ct); var lock_ = t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
  // Only Tur=2 lines belong to the editor. Ordering by Id keeps the row order stable, which keeps
  // the version hash stable between reads.
  var lines = await Read(t, $"SELECT * FROM dbo.IsTanimDetaylari {lock_} WHERE IsTanimId=@id AND Tur=2 ORDER BY Id", ct, ("@id", id));
  // Zero and negative material ids are dropped and duplicates are removed before the ids are sent
  // as an XML list parameter.
  var ids = lines.Select(r => I(r, "MalzemeId")).Where(i => i > 0).Distinct().ToArray();
  var materials = await Read(t, "SELECT m.* FROM dbo.Malzemeler m WHERE m.MalzemeId IN(SELECT CAST(xmlValues.value AS int) FROM " + SqlXmlList.Rows("@ids") + ") ORDER BY m.MalzemeId", ct, ("@ids", SqlXmlList.Serialize(ids)));
  // One inaccessible material makes the whole graph fail, not just its line.
  foreach (var m in materials) Allowed(m);
  // Only stages with Sira 1 to 7 are read. Save maps them onto the Asama1Id..Asama7Id line
  // columns.
  var stages = await Read(t, "SELECT Id,Adi,Sira FROM dbo.IsTanimAsamalari WHERE SirketKodu=@company AND Sira BETWEEN 1 AND 7 ORDER BY Sira,Id", ct, ("@company", context.Company));
  // File sizes and SHA-256 checksums are read instead of the blobs, so a change to file content
  // alters the version hash without loading the file bytes.
  var docs = await Read(t, "SELECT Id,DosyaAdi,Aciklama,DosyaTuru,Uzanti,BelgeTuru,BelgeTuruYazi,DATALENGTH(Belge) size,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)),2) checksum FROM dbo.IsTanimDokuman WHERE IsTanimId=@id ORDER BY Id", ct, ("@id", id));
  // Images with an empty or null company code are shared and are listed alongside the company's
  // own images.
  var images = await Read(t, "SELECT ID,GrupAdi,AnaResim,SirketKodu,DATALENGTH(img1) size,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),img1)),2) checksum FROM dbo.IsTanimResimleri WHERE IsTanimId=@id AND (SirketKodu=@company OR ISNULL(SirketKodu,'')='') ORDER BY GrupAdi,ID", ct, ("@id", id), ("@company", context.Company));
  // The context is part of the hashed object, so the same data can hash differently under a
  // different context.
  return new(header, lines, materials, stages, docs, images, Hash(new { context, header, lines, materials, stages, docs, images }));
 }

 internal async Task<object> Open(int id, Dictionary<string, object?> company, CancellationToken ct)
 {
  // Repeatable read keeps every row read below stable until the commit. Graph also takes update
  // locks on the header and lines because a transaction is passed.
  var tx = (SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
  try
  {
   var graph = await Graph(id, tx, ct);
   var types = await Read(tx, "SELECT Id,Kodu,Adi FROM dbo.IsTanimTipleri WHERE SirketKodu=@company ORDER BY Kodu,Id", ct, ("@company", context.Company));
   var states = await Read(tx, "SELECT Id,Adi FROM dbo.IsTanimDurumlari WHERE SirketKodu=@company ORDER BY Id", ct, ("@company", context.Company));
   Dictionary<string, object?>? request = null;
   // The request row is filtered by company only and gets no Allowed check.
   if (I(graph.Header, "TalepId") > 0) request = (await Read(tx, "SELECT Id,No,Kapandi FROM dbo.Talepler WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(graph.Header,"TalepId")), ("@company", context.Company))).SingleOrDefault();
   Dictionary<string, object?>? customer = I(graph.Header, "CariHesapId") > 0 ? (await Read(tx, "SELECT CariId id,Kodu code,Adi name FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", I(graph.Header,"CariHesapId")), ("@company", context.Company))).SingleOrDefault() : null;
   Dictionary<string, object?>? project = I(graph.Header, "ProjeId") > 0 ? (await Read(tx, "SELECT * FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(graph.Header,"ProjeId")), ("@company", context.Company))).SingleOrDefault() : null;
   // A project the user may not see is hidden by returning null, rather than failing the whole
   // open.
   if (project is not null && !OrderImportService.Allowed(project, context.Access)) project = null;
   var values = new Dictionary<string,object?>(graph.Header);
   // The stored detailed note is binary and is converted to HTML for the client.
   if (values.GetValueOrDefault("DetayliHtmlNot") is byte[] note) values["DetayliHtmlNot"] = ProjectCards.Html(note);
   // Material ids are unique here because Graph read them from a distinct id list.
   var materials = graph.Materials.ToDictionary(m => I(m, "MalzemeId"));
   var lines = graph.Lines.Select(r =>
   {
    // Each line's own hash is what Calculate later expects as LineVersion for that line. Totals
    // and unit price are null when they cannot be computed.
    var totals = RowTotals(r); return new { row=r, hash=Hash(r), totals,
    unitPrice = UnitPrice(N(r, "Tutar"), N(r, "Miktar")),
    material = materials.GetValueOrDefault(I(r, "MalzemeId")) is { } m ? new { id=I(m, "MalzemeId"), code=S(m, "Kodu"), name=S(m, "Adi") } : null };
   }).ToArray();
   // Commits a transaction that wrote nothing, which releases the locks taken by the reads.
   await tx.CommitAsync(ct);
   // The returned version hashes the graph version together with the company settings. FileChange,
   // DeleteLine and Save rebuild the same value, so a change to company settings also forces a
   // reload. The withholding limit falls back to 9900 when the setting is absent.
   return new { scope=context.Scope, values, lines, stages=graph.Stages, types, states, request, customer, project=project is null ? null : new{id=I(project,"Id"),code=S(project,"Kodu"),name=S(project,"Adi")}, documents=graph.Documents, images=graph.Images, version=Hash(new { graph.Version, company }), materialCode = company.GetValueOrDefault("AlislardaProjeKoduZorunlu") is true, withholdingLimit = company.GetValueOrDefault("TevkifatSiniri") ?? 9900m };
  }
  finally { if (tx is not null) tx.Dispose(); }
 }

 internal async Task<object> Calculate(int id, LantekNewCalculationCommand input, CancellationToken ct)
 {
  // The key must have 1 to 100 characters and the line id must not be negative. A new line (LineId
  // 0) must send an empty LineVersion.
  if (input.Scope != context.Scope || input.Key is not { Length: <= 100 } or "" || input.LineId < 0 || input.Inputs is null || input.LineId == 0 && input.LineVersion != "") throw new ArgumentException("Lantek hesaplama kapsamı/satırı geçersiz.");
  // Only the header is checked, with no transaction, because nothing is written here.
  await Header(id, null, ct);
  if (input.LineId > 0)
  {
   var line = (await Read(null, "SELECT * FROM dbo.IsTanimDetaylari WHERE Id=@line AND IsTanimId=@id AND Tur=2", ct, ("@line", input.LineId), ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
   // The stored line must still hash to the value the client received from Open. Otherwise it
   // changed in the meantime and the call gets 409.
   if (Hash(line) != input.LineVersion) throw new CardRuleException("İş kalemi başka bir işlemde değişti. Yenileyin.", 409);
  }
  var amounts = LantekNewPricingRules.Amounts(input.Inputs);
  var totals = LantekNewPricingRules.Totals([new(amounts.Net, input.VatRate, input.WithholdingRate)]);
  var fields = new Dictionary<string,object?>{{"Miktar",input.Inputs.Quantity},{"NetKg",input.Inputs.NetKg},{"ToplamSureDk",input.Inputs.Minutes},{"BirimFiyat",input.Inputs.MaterialPrice},{"BirimFiyatKesim",input.Inputs.CuttingPrice},{"BirimFiyatBukum",input.Inputs.BendingPrice},{"BirimFiyatPlazma",input.Inputs.PlasmaPrice},{"BirimFiyatFire",input.Inputs.ScrapPrice},{"KdvOrani",input.VatRate},{"TevkifatOran",input.WithholdingRate},{"Tutar",amounts.Net},{"KdvTutar",totals.Tax},{"TevkifatTutar",totals.Withholding}};
  // The computed values are validated against the detail table's schema as an update, so values
  // that the columns could not hold are rejected before any proof is issued.
  SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, null, "IsTanimDetaylari", timeout, ct), fields, false);
  // The proof binds scope, record, line, key, line version, inputs, rates and the computed net,
  // and expires 30 minutes after issue in UTC. It is encrypted with the data protector, so the
  // client can return it but cannot read or forge it.
  var proof = protector.Protect(System.Text.Json.JsonSerializer.Serialize(new LantekNewCalculationProof(context.Scope,id,input.LineId,input.Key,input.LineVersion,input.Inputs,input.VatRate,input.WithholdingRate,amounts.Net,DateTime.UtcNow.AddMinutes(30))));
  return new { amounts,totals,unitPrice=UnitPrice(amounts.Net,input.Inputs.Quantity),hash=proof };
 }

 internal async Task<object> SelectedMaterial(int id, int materialId, Dictionary<string, object?> company, CancellationToken ct)
 {
  var tx = (SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
  try
  {
   // Reference holds a lock on the material row for the transaction. A material that is missing or
   // not allowed gives access denied.
   await Header(id, tx, ct); var material = await Reference("Malzemeler", "MalzemeId", materialId, tx, ct) ?? throw new ErpAccessDeniedException();
   // Only Turu 4 cards are accepted. When the company setting is on, the card must also be active.
   if (I(material, "Turu") != 4 || company.GetValueOrDefault("BelgeYeniGiristeKullanimDisiMalzemelerGelmesin") is true && material.GetValueOrDefault("Aktif") is not true) throw new CardRuleException("Seçilen hizmet kartı bu iş teklifi için uygun değil.", 400);
   // The withholding rate comes from the material's numerator and denominator columns.
   var rate = LantekNewPricingRules.SelectedMaterialWithholding(Dec(material,"TevfikatSatisPay"),Dec(material,"TevfikatSatisPayda"));
   // A missing VAT or withholding rate is returned as 0.
   await tx.CommitAsync(ct); return new { id=I(material, "MalzemeId"), code=S(material, "Kodu"), name=S(material, "Adi"), unit=S(material, "Brm1"), vat=Dec(material, "Kdv").GetValueOrDefault(), withholdingRate=rate.GetValueOrDefault() };
  }
  finally { if (tx is not null) tx.Dispose(); }
 }

 internal async Task<(byte[] Bytes,string Type,string Name)> File(int id,int fileId,bool image,CancellationToken ct)
 {
  // The header check enforces access to the offer before any file is read.
  await Header(id, null, ct);
  // Images are limited to the company's own rows or rows with no company. Documents are limited
  // only by the offer id.
  var rows = await Read(null, image ? "SELECT img1 bytes,GrupAdi name FROM dbo.IsTanimResimleri WHERE ID=@file AND IsTanimId=@id AND (SirketKodu=@company OR ISNULL(SirketKodu,'')='')" : "SELECT Belge bytes,DosyaAdi name FROM dbo.IsTanimDokuman WHERE Id=@file AND IsTanimId=@id", ct, ("@file",fileId),("@id",id),("@company",context.Company));
  var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
  // A null or zero-length blob gives 404.
  if (row.GetValueOrDefault("bytes") is not byte[] bytes || bytes.Length==0) throw new CardRuleException("Dosya içeriği bulunamadı.",404);
  // An image must have a recognizable format or the call gets 409. Documents are always served as
  // a generic binary stream.
  var mime = image ? MaterialFileRules.ImageMime(bytes) ?? throw new CardRuleException("Bu eski resmin içeriği tarayıcıda desteklenmiyor.", 409) : "application/octet-stream";
  // The image extension comes from the MIME type: "image/jpeg" becomes "jpg", and "image/png"
  // becomes "png" because [6..] drops the six-character "image/" prefix. Document names lose any
  // directory part first.
  return (bytes,mime,image ? "lantek-gorsel."+(mime=="image/jpeg"?"jpg":mime[6..]) : MaterialFileRules.FileName(Path.GetFileName(S(row,"name"))));
 }

 internal async Task<object> FileChange(int id, LantekNewFileCommand input, Dictionary<string,object?> company, CancellationToken ct, Func<CancellationToken,Task> revalidate)
 {
  // A scope that does not match the context is treated as access denied.
  if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
  // Only five actions are accepted. Null Version, Description or Group fail the length patterns,
  // and so does any value longer than its limit.
  if (input.Action is not ("image-add" or "image-delete" or "image-main" or "document-add" or "document-delete") || input.Version is not { Length: <= 1000 } || input.Description is not { Length: <= 4000 } || input.Group is not { Length: <= 1000 }) throw new ArgumentException("Lantek dosya komutu geçersiz.");
  // The flags follow from the action name. For example, "image-main" gives image=true, add=false
  // and delete=false.
  var image = input.Action.StartsWith("image-",StringComparison.Ordinal); var add=input.Action.EndsWith("-add",StringComparison.Ordinal); var delete=input.Action.EndsWith("-delete",StringComparison.Ordinal);
  // Content is decoded and checked before the transaction opens, so bad uploads fail without
  // taking locks.
  var bytes=add ? MaterialFileRules.Decode(image ? "gallery" : "documents",input.Content,input.Name) : null;
  var tx=(SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  try
  {
   // The version is compared after Graph has locked the header, so no other serializable edit can
   // slip in between the check and the write.
   var graph=await Graph(id,tx,ct); if(Hash(new{graph.Version,company})!=input.Version) throw new CardRuleException("İş teklifi veya ekleri değişti. Yenileyin.", 409);
   // Delete and main-image actions need a file that is already in the locked graph.
   var old=(image?graph.Images:graph.Documents).SingleOrDefault(r=>I(r,image?"ID":"Id")==input.FileId); if(!add&&old==null)throw new ErpAccessDeniedException();
   // The table and key names come only from these fixed choices and never from input, which is why
   // the DELETE below can interpolate them.
   var table=image?"IsTanimResimleri":"IsTanimDokuman"; var key=image?"ID":"Id"; var fileId=input.FileId;
   if(add)
   {
    // Document rows store a cleaned name, the extension, the stored MIME type and the uploading
    // user. BelgeTuru is set to 0 and BelgeTuruYazi to an empty string.
    var values=image ? new Dictionary<string,object?>{{"img1",bytes},{"IsTanimId",id},{"SirketKodu",context.Company},{"GrupAdi",input.Group}} : new(){{"Belge",bytes},{"IsTanimId",id},{"DosyaAdi",MaterialFileRules.FileName(input.Name)},{"Uzanti",Path.GetExtension(input.Name)},{"DosyaTuru",MaterialFileRules.StoredMime(input.Name)},{"Aciklama",input.Description},{"BelgeTuru",0},{"BelgeTuruYazi",""},{"KullaniciId",context.UserId},{"YuklemeKonumu",""},{"SessionCode","Web App"}};
    // The values are validated as an insert, then written with id 0, and the writer returns the
    // new key.
    SqlRecordSchema.Validate(await SqlRecordSchema.Read(db,tx,table,timeout,ct),values,true);
    fileId=await SqlRecordWriter.Write(db,tx,table,key,0,values,timeout,ct);
   }
   else
   {
    // When setting a main image, clears the main flag of the lowest-ID main image unless it is the target itself.
    if(image&&!delete){var main=graph.Images.Where(r=>r.GetValueOrDefault("AnaResim") is true).OrderBy(r=>I(r,"ID")).FirstOrDefault(); if(main!=null&&I(main,"ID")!=fileId)await SqlRecordWriter.Write(db,tx,table,key,I(main,"ID"),new Dictionary<string,object?>{{"AnaResim",false}},timeout,ct);}
    // Deletion also requires the row to still belong to this offer.
    if(delete)
    {
     using var cmd=new SqlCommand($"DELETE dbo.[{table}] WHERE [{key}]=@file AND IsTanimId=@id",db,tx){CommandTimeout=timeout};
     cmd.Parameters.AddWithValue("@file",fileId);cmd.Parameters.AddWithValue("@id",id);var affected=await cmd.ExecuteNonQueryAsync(ct);
     // Any count other than exactly one deleted row means a concurrent change, and the call gets
     // 409.
     if(affected!=1)throw new CardRuleException("Dosya başka bir işlemde değişti.", 409);
    }
    else if(old!.GetValueOrDefault("AnaResim") is not true)await SqlRecordWriter.Write(db,tx,table,key,fileId,new Dictionary<string,object?>{{"AnaResim",true}},timeout,ct);
   }
   // The summary names an image by its id and a document by its name: the uploaded name when
   // adding, the stored name otherwise.
   var summary=ErpBusinessLog.Card(id,S(graph.Header,"Kodu"),S(graph.Header,"Adi"))+" · "+(image?"Görsel "+fileId:add?input.Name:S(old!,"DosyaAdi")); await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.LoginName,14,2,id,"Lantek iş teklifi eki · "+input.Action,add,ct,delete,null,summary,null,null);
   // The graph is reread and revalidate runs before the commit. If either throws, the finally
   // block disposes the uncommitted transaction and the change is discarded.
   var next=await Graph(id,tx,ct); await revalidate(ct); await tx.CommitAsync(ct);
   return new{fileId,version=Hash(new{next.Version,company}),next.Documents,next.Images,message=delete?"İş teklifi eki silindi.":"İş teklifi eki kaydedildi."};
  }
  finally{if(tx!=null)tx.Dispose();}
 }

 internal async Task<object> DeleteLine(int id, LantekNewLineDelete input, Dictionary<string,object?> company, CancellationToken ct, Func<CancellationToken,Task> revalidate)
 {
  // Serializable isolation keeps the checked graph unchanged until this delete commits.
  if(input.Scope!=context.Scope) throw new ErpAccessDeniedException(); var tx=(SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  try
  {
   var graph=await Graph(id,tx,ct); if(Hash(new{graph.Version,company})!=input.Version) throw new CardRuleException("İş teklifi veya ekleri değişti. Yenileyin.", 409);
   // The line must belong to the locked graph, which means this offer and Tur=2. Invoiced lines
   // cannot be deleted.
   var row=graph.Lines.SingleOrDefault(r=>I(r,"Id")==input.LineId)??throw new ErpAccessDeniedException(); if(row.GetValueOrDefault("Faturalandi") is true)throw new CardRuleException("Faturalanmış iş kalemi silinemez.", 409);
   using var cmd=new SqlCommand("DELETE dbo.IsTanimDetaylari WHERE Id=@line AND IsTanimId=@id AND Tur=2",db,tx){CommandTimeout=timeout};
   cmd.Parameters.AddWithValue("@line",input.LineId);cmd.Parameters.AddWithValue("@id",id); var affected=await cmd.ExecuteNonQueryAsync(ct);
   // The amount is formatted with invariant culture and without trailing zeros, so 1250.50 is
   // logged as "1250.5".
   if(affected!=1)throw new CardRuleException("İş kalemi başka bir işlemde değişti.", 409); var summary=ErpBusinessLog.Card(id,S(graph.Header,"Kodu"),S(graph.Header,"Adi"))+" · Satır: "+input.LineId+" · "+S(row,"Aciklama")+" · Tutar: "+N(row,"Tutar").ToString("0.############################",CultureInfo.InvariantCulture)+" TL";
   await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.LoginName,14,2,id,"Lantek iş kalemi silindi",false,ct,true,null,summary,null,null);
   // The returned version lets the client keep editing without reopening the offer.
   var next=await Graph(id,tx,ct); await revalidate(ct); await tx.CommitAsync(ct); return new{version=Hash(new{next.Version,company}),message="İş kalemi silindi."};
  }
  finally{if(tx is not null) tx.Dispose();}
 }
 /// <summary>
 /// An id of zero or less returns null without querying. HOLDLOCK keeps the row, or its absence,
 /// fixed until commit. The SQL has no company filter, so Allowed does that check, and Cariler rows
 /// use the customer rule.
 /// </summary>
 async Task<Dictionary<string,object?>?> Reference(string table,string key,int id,SqlTransaction? t,CancellationToken ct)
 { if(id<=0)return null; var rows=await Read(t,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id",ct,("@id",id)); var row=rows.SingleOrDefault(); if(row!=null)Allowed(row,table=="Cariler"); return row; }

 internal async Task<object> Save(int id, LantekNewEditorSave input, Dictionary<string,object?> company, bool preview, CancellationToken ct, Func<string,CancellationToken,Task> revalidate)
 {
  // Limits a save to 50000 lines and a 1000-character version. The number mode must be "manual" or
  // "dynamic".
  if(input.Scope!=context.Scope) throw new ErpAccessDeniedException(); if(input.Lines is null || input.Lines.Length>50000 || input.Version is not {Length:<=1000} || input.NumberMode is not ("manual" or "dynamic")) throw new ArgumentException("İş teklifi kayıt kapsamını kontrol edin.");
  var tx=(SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  try
  {
   // Company settings are part of the compared version, so a settings change since Open also
   // forces a reload.
   var graph=await Graph(id,tx,ct); if(Hash(new{graph.Version,company})!=input.Version) throw new CardRuleException("İş teklifi, kalemleri, ekleri veya şirket ayarları değişti. Yenileyin.", 409);
   // A null TalepId is dropped, so sending null never clears an existing request link.
   var changes=LantekNewEditorFields.Changes(input.Changes, false); if(changes.GetValueOrDefault("TalepId")==null)changes.Remove("TalepId");
   // The header is the stored row with the changes applied, and all checks below run against this
   // merged view.
   var header=new Dictionary<string,object?>(graph.Header); foreach(var p in changes)header[p.Key]=p.Value;
   if(string.IsNullOrEmpty(S(header,"Kodu")))throw new CardRuleException("İş tanımı kodu boş olamaz.", 400);
   var department=S(header,"BolumKodu"); if(department=="")throw new CardRuleException("Şb / Bölüm seçimi yapılmamıştır.", 400);
   // Restricted users may only save into departments they hold. When the department changes, the
   // new one is passed to revalidate; otherwise the context's department is used.
   if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(department))throw new ErpAccessDeniedException(); var validationDepartment=department!=S(graph.Header,"BolumKodu")?department:context.Department;
   if(header.GetValueOrDefault("Tipi")==null)throw new CardRuleException("İş tipi zorunludur. Seçim yapın.", 400);
   if(company.GetValueOrDefault("AlislardaProjeKoduZorunlu") is true&&header.GetValueOrDefault("ProjeId")==null)throw new CardRuleException("Proje kodu zorunludur. Seçim yapın.", 400);
   // A changed type must be an accessible row, and its name is copied into TipAdi. An unchanged
   // type only refreshes TipAdi when the company still has that type.
   if(changes.ContainsKey("Tipi")&&I(header,"Tipi")!=I(graph.Header,"Tipi")){var type=await Reference("IsTanimTipleri","Id",I(header,"Tipi"),tx,ct)??throw new CardRuleException("İş tipi seçin.", 400);changes["TipAdi"]=S(type,"Adi");}
   else{var type=(await Read(tx,"SELECT Adi FROM dbo.IsTanimTipleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(header,"Tipi")),("@company",context.Company))).SingleOrDefault();if(type!=null)changes["TipAdi"]=S(type,"Adi");}
   // A newly chosen positive project id must exist. Reference also throws if the project is not
   // allowed.
   if(changes.ContainsKey("ProjeId")&&I(header,"ProjeId")!=I(graph.Header,"ProjeId")&&I(header,"ProjeId")>0&&await Reference("ProjeKodlari","Id",I(header,"ProjeId"),tx,ct)==null)throw new CardRuleException("Seçilen proje bulunamadı.", 400);
   Dictionary<string,object?>? request=null;
   var warnings=new List<string>();
   // A newly linked request must exist, have Turu 5 and be open. Other offers on the same request
   // must be accessible, and their presence adds a warning unless it is confirmed. The request's
   // requesting customer, when present and allowed, replaces the offer's customer.
   if(I(header,"TalepId")>0){request=await Reference("Talepler","Id",I(header,"TalepId"),tx,ct); if(I(header,"TalepId")!=I(graph.Header,"TalepId")){if(request==null||I(request,"Turu")!=5||request.GetValueOrDefault("Kapandi") is true)throw new CardRuleException("Açık bir müşteri talebi seçin.", 400);var linked=await Read(tx,"SELECT Id,SirketKodu,BolumKodu FROM dbo.IsTanimlari WITH(HOLDLOCK) WHERE TalepId=@request AND Id<>@id",ct,("@request",I(header,"TalepId")),("@id",id));foreach(var other in linked)Allowed(other);if(linked.Count>0&&!input.ContinueLinked)warnings.Add("linked-request");if(I(request,"IsteyenCariId")>0&&await Reference("Cariler","CariId",I(request,"IsteyenCariId"),tx,ct) is {} requested){changes["CariHesapId"]=I(requested,"CariId");header["CariHesapId"]=I(requested,"CariId");}}}
   // Missing-request, missing-customer and the other warnings are collected rather than thrown.
   // Preview returns them, and a real save requires the matching Continue flags.
   if(request==null && !input.ContinueMissingRequest)warnings.Add("missing-request");
   var customer=I(header,"CariHesapId")>0 ? await Reference("Cariler","CariId",I(header,"CariHesapId"),tx,ct) : null; if(customer==null && !input.ContinueMissingCustomer)warnings.Add("missing-customer");
   // Keys must be unique across all submitted lines, and ids must be unique among existing lines.
   // oldLines maps each locked stored line by its Id.
   var keys=new HashSet<string>(StringComparer.Ordinal); var ids=new HashSet<int>(); var prepared=new List<Dictionary<string,object?>>(); var oldLines=graph.Lines.ToDictionary(r=>I(r,"Id"));
   var lineSchema=await SqlRecordSchema.Read(db,tx,"IsTanimDetaylari",timeout,ct);
   foreach(var line in input.Lines)
   {
    // Each line needs a key of 1 to 100 characters and a calculation of at most 10000 characters.
    // A positive id may appear only once.
    if(line is null || line.Id<0 || line.Key is not {Length:<=100} || !keys.Add(line.Key) || line.Key==""|| line.Calculation is not {Length:<=10000} || line.Id>0&&!ids.Add(line.Id)) throw new ArgumentException("İş teklifi kalem kimlikleri geçersiz veya yinelenmiş.");
    // Id 0 means a new line. A positive id must be one of this offer's stored lines, or the call
    // is treated as access denied.
    var old=line.Id<=0?null:oldLines.GetValueOrDefault(line.Id) ?? throw new ErpAccessDeniedException();
    // Submitted values are laid over the stored line and checked on the merged result. A new line
    // starts from an empty row.
    var values=LantekNewEditorFields.Changes(line.Changes, true); var merged=old==null ? new Dictionary<string,object?>() : new Dictionary<string,object?>(old); foreach(var pair in values)merged[pair.Key]=pair.Value; if(merged.GetValueOrDefault("Miktar")==null)throw new CardRuleException("Miktar girişi yapılmalıdır.", 400);
    // When the service card changes to a positive id, the card is rechecked, and unit, VAT and
    // withholding are defaulted from it unless the client sent them.
    if(values.ContainsKey("MalzemeId") && I(merged,"MalzemeId")!=(old==null?0:I(old,"MalzemeId")) && I(merged,"MalzemeId")>0)
    {
    var material=await Reference("Malzemeler","MalzemeId",I(merged,"MalzemeId"),tx,ct)??throw new ErpAccessDeniedException(); if(I(material,"Turu")!=4||company.GetValueOrDefault("BelgeYeniGiristeKullanimDisiMalzemelerGelmesin") is true&&material.GetValueOrDefault("Aktif") is not true)throw new CardRuleException("Seçilen hizmet kartı bu iş teklifi için uygun değil.", 400);
    if(!values.ContainsKey("Birim"))values["Birim"]=S(material,"Brm1"); if(!values.ContainsKey("KdvOrani"))values["KdvOrani"]=material.GetValueOrDefault("Kdv")??0m;
    if(!values.ContainsKey("TevkifatOran"))values["TevkifatOran"]=LantekNewPricingRules.SelectedMaterialWithholding(Dec(material,"TevfikatSatisPay"),Dec(material,"TevfikatSatisPayda")).GetValueOrDefault();
    foreach(var pair in values)merged[pair.Key]=pair.Value;
    // A changed card makes an empty calculation invalid, so the client has to recalculate the
    // line.
    if(line.Calculation=="")throw new CardRuleException("Hizmet kartı değişti. İş kalemini yeniden hesaplayın.", 409);
    }
    // Null price, size and rate fields are set to 0 in both the merged and the written values.
    foreach(var field in new[]{"BirimFiyat","BirimFiyatKesim","BirimFiyatBukum","BirimFiyatPlazma","BirimFiyatFire","NetKg","Uzunluk","Genislik","Adet","TevkifatOran","KdvOrani"})if(merged.GetValueOrDefault(field)==null){merged[field]=0m;values[field]=0m;}
    values["Birim"]=S(merged,"Birim"); values["MalzemeId"]=I(merged,"MalzemeId");
    // The amount comes from VerifiedAmount, which receives the line together with its merged and
    // stored rows.
    var amount=VerifiedAmount(id,line,merged,old);
    // Tax and withholding are recomputed on the server from the amount and rates, and any
    // client-sent values are overwritten below.
    var totals=LantekNewPricingRules.Totals([new(amount,N(merged,"KdvOrani"),N(merged,"TevkifatOran"))]);
    // Each save resets Tamamlandi to false and stores the same amount in both Tutar and Net.
    values["Tutar"]=amount;values["Net"]=amount;values["KdvTutar"]=totals.Tax;values["TevkifatTutar"]=totals.Withholding;values["Tamamlandi"]=false;values["MalzemeMusteriden"]=merged.GetValueOrDefault("MalzemeMusteriden") is true;
    // For each Sira from 1 to 7, the first stage by Sira then Id fills Asama{n}Id. The value is 0
    // when no stage has that Sira.
    for(int stage=1;stage<=7;stage++)values["Asama"+stage+"Id"]=graph.Stages.Where(r=>I(r,"Sira")==stage).Select(r=>I(r,"Id")).FirstOrDefault();
    // New lines are tied to this offer as Tur 2, start uninvoiced and get 0 for all three discount
    // fields.
    if(old==null){values["IsTanimId"]=id;values["Tur"]=2;values["Faturalandi"]=false;values["Isk1"]=0m;values["Isk2"]=0m;values["Isk3"]=0m;}
    // The Id is added after validation, so the schema check sees only the column values.
    SqlRecordSchema.Validate(lineSchema,values,old==null); var row=new Dictionary<string,object?>(values){["Id"]=line.Id}; prepared.Add(row);
   }
   // Every stored line must be sent back. Removing a line is only possible through DeleteLine.
   if(graph.Lines.Any(r=>!ids.Contains(I(r,"Id"))))throw new CardRuleException("Mevcut iş kalemleri kayıttan çıkarılamaz. Satır silme komutunu kullanın.", 409);
   // The total subtracts withholding. For example, net 1000, tax 200 and withholding 40 give a
   // total of 1160.
   var net=prepared.Sum(r=>N(r,"Tutar")); var tax=prepared.Sum(r=>N(r,"KdvTutar")); var withholding=prepared.Sum(r=>N(r,"TevkifatTutar")); var total=net+tax-withholding;
   var limit=company.GetValueOrDefault("TevkifatSiniri") is {} l ? Convert.ToDecimal(l) : 9900m;
   // With the default limit of 9900, that 1160 total with withholding raises a warning unless
   // ContinueBelowWithholding is set.
   if(total>0&&withholding>0&&total<limit&&!input.ContinueBelowWithholding)warnings.Add("below-withholding-limit");
   // A changed code is checked against the company's other offers under locks, so two saves cannot
   // claim the same code at once.
   if(S(header,"Kodu")!=S(graph.Header,"Kodu")&&(await Read(tx,"SELECT TOP(1) Id FROM dbo.IsTanimlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND Id<>@id",ct,("@company",context.Company),("@code",S(header,"Kodu")),("@id",id))).Count>0)throw new CardRuleException("İş tanımı kodu başka bir kayıtta kullanılmış.", 409);
   // A dynamic number must refer to an offered dynamic template, and that template's current
   // preview must equal the header code. Otherwise the call gets 409.
   if(input.NumberMode=="dynamic"){var option=(await ErpNumbering.Read(db,tx,new(context.Company,context.UserId,department,21,12),ct,true)).SingleOrDefault(n=>n.Mode=="dynamic"&&n.Id==input.NumberTemplateId)??throw new ErpAccessDeniedException(); if(option.Preview!=S(header,"Kodu"))throw new CardRuleException("Seçilen numara şablonunun önerisi değişti. Yeniden seçin veya elle numara girin.", 409);}
   var headerSchema=await SqlRecordSchema.Read(db,tx,"IsTanimlari",timeout,ct); SqlRecordSchema.Validate(headerSchema,changes,false);
   // Revalidate runs before the preview exits, so a preview reports the same failures as a real
   // save.
   await revalidate(validationDepartment,ct);
   // Preview rolls back, and nothing is written.
   if(preview){await tx.RollbackAsync(ct); return new{warnings,net,tax,withholding,total,limit,code=S(header,"Kodu")};}
   if(warnings.Count>0)throw new CardRuleException("İş teklifi kayıt uyarılarını açıkça onaylayın: "+string.Join(", ",warnings), 409);
   // The numbering template is consumed only after all checks pass, inside the same transaction.
   if(input.NumberMode=="dynamic")await ErpNumbering.Consume(db,tx,new(context.Company,context.UserId,department,21,12),"dynamic",input.NumberTemplateId,S(header,"Kodu"),ct);
   // The editing user and time are added, then the header changes are validated again including
   // those fields.
   changes["DuzeltenKullaniciId"]=context.UserId;changes["DuzeltenKullaniciAdiSoyadi"]=context.LoginName+ " · Web App";changes["DuzeltmeZamani"]=OrderImportService.Now;SqlRecordSchema.Validate(headerSchema,changes,false);
   await SqlRecordWriter.Write(db,tx,"IsTanimlari","Id",id,changes,timeout,ct);
   // Lines with Id 0 are written as inserts, and the others update their existing rows.
   foreach(var values in prepared){int rowId=I(values,"Id");values.Remove("Id");await SqlRecordWriter.Write(db,tx,"IsTanimDetaylari","Id",rowId,values,timeout,ct);}
   await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.LoginName,14,2,id,"Lantek iş teklifi düzenlendi",false,ct,false,null,ErpBusinessLog.Card(id,S(header,"Kodu"),S(header,"Adi")),null,null);
   // Revalidate runs again after the writes and before the commit, so a failure there discards the
   // whole save.
   await revalidate(validationDepartment,ct); await tx.CommitAsync(ct); return new{id,code=S(header,"Kodu"),message="İş teklifi kaydedildi."};
  }
  finally{if(tx!=null)tx.Dispose();}
 }
}

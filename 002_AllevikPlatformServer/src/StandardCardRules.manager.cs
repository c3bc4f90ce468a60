/*
 * Reads a loading order's carrier, driver and plate inside the caller's SQL transaction, and
 * builds the column schema and layout XML for three loading report types.
 * `LoadingOrderTransport.Read` locks the order header first, then reads plate data from either the
 * driver row or the carrier-company row. `LoadingReportTemplate.Bytes` looks up each laid-out
 * field in `LoadingReportSchema.Columns` to decide numeric formatting, so the field names in the
 * two classes must stay in step.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record LoadingOrderGraph(Dictionary<string,object?> Header,List<Dictionary<string,object?>> Documents,List<Dictionary<string,object?>> Lines,List<Dictionary<string,object?>> Slips,List<Dictionary<string,object?>> WarehouseLines);

internal static class LoadingOrderTransport
{
 /// <summary>
 /// Needs an open connection and transaction. `HOLDLOCK` keeps each row read locked until that
 /// transaction ends.
 /// </summary>
 internal static async Task<InvoiceTransport> Read(SqlConnection c,SqlTransaction t,string company,int id,int timeout,CancellationToken ct)
 {
  var rows=await SqlRowReader.Read(c,t,"SELECT * FROM dbo.YuklemeEmirleri WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",timeout,ct,("@id",id),("@company",company));
  // An order id that exists under another company is treated the same as a missing one: both throw
  // `ErpAccessDeniedException`.
  var h=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
  // A missing key or a null value reads as 0, which the checks below treat as "not assigned".
  int Number(string key)=>Convert.ToInt32(h.GetValueOrDefault(key)??0);
  int carrier=Number("TasiyiciFirmaId"),driver=Number("TasiyiciPersonelId");Dictionary<string,object?>?v=null;
  // A driver id takes precedence over the carrier id. If the referenced row is missing, the call
  // throws. If both ids are 0, `v` stays null, giving an empty plate and a foreign flag of false.
  if(driver>0)v=(await SqlRowReader.Read(c,t,"SELECT Plaka,YabanciPlaka FROM dbo.TasiyiciPersoneller WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",timeout,ct,("@id",driver),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
  else if(carrier>0)v=(await SqlRowReader.Read(c,t,"SELECT Plaka,YabanciPlaka FROM dbo.TasiyiciFirma WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",timeout,ct,("@id",carrier),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
  // `is true` accepts only a boxed boolean true, so a database null gives false.
  return new(carrier,driver,Convert.ToString(v?.GetValueOrDefault("Plaka"))??"",v?.GetValueOrDefault("YabanciPlaka") is true);
 }
}

internal static class LoadingReportSchema
{
 /// <summary>
 /// Type 1 gives per-material picking columns, type 2 per-document delivery columns, and type 3
 /// per-document material lines. Any other value throws `CardRuleException`. Column types are named
 /// by the strings `"date"`, `"string"`, `"decimal"` and `"int"`.
 /// </summary>
 internal static ReportDataColumn[] Columns(int type)=>type==1?[new("Tarih","date"),new("No","string"),new("Aciklama","string"),new("MalzemeKodu","string"),new("MalzemeAdi","string"),new("MalzemeKategori","string"),new("Brm1","string"),new("Brm2","string"),new("Brm3","string"),new("AnaMiktarToplam","decimal"),new("Brm1Miktari","decimal"),new("Brm2Miktari","decimal"),new("Brm3Miktari","decimal"),new("Barkod","string"),new("ToplamNetKg","decimal"),new("ToplamNetHacim","decimal"),new("SirketAdi","string"),new("SirketUnvani","string"),new("Brm1MiktariToplam","decimal"),new("Brm2MiktariToplam","decimal"),new("Brm3MiktariToplam","decimal"),new("ToplamTutar","decimal"),new("ToplamNokta","int"),new("ToplamBelge","int"),new("EmirTemsilci1","string"),new("EmirTemsilci2","string")]
  :type==2?[new("Tarih","date"),new("No","string"),new("Aciklama","string"),new("CariKod","string"),new("CariAdi","string"),new("Il","string"),new("Ilce","string"),new("CariOzelKod","string"),new("CariOzelKod2","string"),new("Tutar","decimal"),new("Kg","decimal"),new("BrutKg","decimal"),new("HacimM3","decimal"),new("BelgeTuru","string"),new("SevkSube","string"),new("Mahalle","string"),new("EmirNo","string"),new("EmirAciklama","string"),new("SirketAdi","string"),new("SirketUnvani","string"),new("KullanıcıAdi","string")]
  :type==3?[new("Tarih","date"),new("No","string"),new("Aciklama","string"),new("CariKod","string"),new("CariAdi","string"),new("Il","string"),new("Ilce","string"),new("CariOzelKod","string"),new("CariOzelKod2","string"),new("BelgeTuru","string"),new("SevkSube","string"),new("Mahalle","string"),new("EmirNo","string"),new("EmirAciklama","string"),new("MalzemeKodu","string"),new("MalzemeAdi","string"),new("MalzemeKategori","string"),new("Miktar","decimal"),new("Birim","string"),new("BirimCarpan","decimal"),new("BirimSira","int"),new("Barkod","string"),new("ToplamNetKg","decimal"),new("ToplamBrutKg","decimal"),new("ToplamNetHacim","decimal"),new("SirketAdi","string"),new("SirketUnvani","string"),new("KullanıcıAdi","string"),new("KategoriBilgisi","string")]
  :throw new CardRuleException("Yükleme rapor türü geçersiz.");
}

internal static class LoadingReportTemplate
{
 internal static string Title(int type)=>type==1?"Toplama Listesi":type==2?"Teslimat Listesi":type==3?"Detaylı Teslimat Listesi":throw new ArgumentException("Rapor türü geçersiz.");
 internal static byte[] Bytes(int type)
 {
  // Any type other than 1 or 2 picks the type 3 field list. An invalid type such as 4 still fails
  // here, because `Columns(4)` throws before any XML is built. Each listed field must occur
  // exactly once in the schema, or `Single` below throws.
  string[] fields=type==1?["MalzemeKodu","MalzemeAdi","Brm1","AnaMiktarToplam","Brm1Miktari","Brm2Miktari","Brm3Miktari"]:type==2?["No","CariKod","CariAdi","Il","Ilce","Tutar","Kg","HacimM3"]:["No","CariAdi","MalzemeKodu","MalzemeAdi","Miktar","Birim","ToplamNetKg"];var d=LoadingReportSchema.Columns(type);
  // `r` hands out increasing `Ref` values in the order elements are created, starting with 1 for
  // the report root on the next statement. A bound label leaves its `Text` empty and gets an
  // expression binding `"[field]"` evaluated at `BeforePrint`. Number labels are right-aligned
  // with two-decimal `N2` formatting.
  int r=1;System.Xml.Linq.XAttribute Ref()=>new("Ref",r++);System.Xml.Linq.XElement Label(string tag,string name,string text,int x,int y,int width,bool bound=false,bool number=false)=>new(tag,Ref(),new System.Xml.Linq.XAttribute("ControlType","XRLabel"),new System.Xml.Linq.XAttribute("Name",name),new System.Xml.Linq.XAttribute("Text",bound?"":text),new System.Xml.Linq.XAttribute("Font","Tahoma, 8pt"),new System.Xml.Linq.XAttribute("LocationFloat",x+", "+y),new System.Xml.Linq.XAttribute("SizeF",width+", 22"),new System.Xml.Linq.XAttribute("TextAlignment",number?"MiddleRight":"MiddleLeft"),new System.Xml.Linq.XAttribute("TextFormatString",number?"{0:N2}":""),bound?new System.Xml.Linq.XElement("ExpressionBindings",new System.Xml.Linq.XElement("Item1",Ref(),new System.Xml.Linq.XAttribute("EventName","BeforePrint"),new System.Xml.Linq.XAttribute("PropertyName","Text"),new System.Xml.Linq.XAttribute("Expression","["+text+"]"))):null);
  System.Xml.Linq.XElement Band(string item,string control,string name,int height,System.Xml.Linq.XElement? controls=null)=>new(item,Ref(),new System.Xml.Linq.XAttribute("ControlType",control),new System.Xml.Linq.XAttribute("Name",name),new System.Xml.Linq.XAttribute("HeightF",height),controls);
  var report=new System.Xml.Linq.XElement("XtraReportsLayoutSerializer",new System.Xml.Linq.XAttribute("SerializerVersion","24.1.6.0"),Ref(),new System.Xml.Linq.XAttribute("ControlType","DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1"),new System.Xml.Linq.XAttribute("Name","LoadingOrderReport"),new System.Xml.Linq.XAttribute("DataMember","Table1"),new System.Xml.Linq.XAttribute("Landscape","true"),new System.Xml.Linq.XAttribute("PaperKind","A4"),new System.Xml.Linq.XAttribute("PageWidth","1169"),new System.Xml.Linq.XAttribute("PageHeight","827"),new System.Xml.Linq.XAttribute("Margins","40, 40, 40, 40"),new System.Xml.Linq.XAttribute("Version","24.1"));
  var header=new System.Xml.Linq.XElement("Controls",Label("Item1","Title",Title(type),0,0,1080),Label("Item2","Company","SirketUnvani",0,24,1080,true));
  // Integer division spreads 1080 units across the columns. Type 1 has 7 fields, giving 154 each
  // and 1078 in total. Type 2 has 8 fields, giving 135 each.
  var detail=new System.Xml.Linq.XElement("Controls");var page=new System.Xml.Linq.XElement("Controls");int width=1080/fields.Length;
  // Page-header captions show the raw field name, and detail labels bind to that same field. Both
  // use the same x and width, so headings sit over their values.
  for(int i=0;i<fields.Length;i++){bool number=d.Single(c=>c.Name==fields[i]).Type=="decimal";page.Add(Label("Item"+(i+1),"Header"+i,fields[i],i*width,0,width));detail.Add(Label("Item"+(i+1),"Value"+i,fields[i],i*width,0,width,true,number));}
  report.Add(new System.Xml.Linq.XElement("Bands",Band("Item1","TopMarginBand","TopMargin",40),Band("Item2","ReportHeaderBand","ReportHeader",50,header),Band("Item3","PageHeaderBand","PageHeader",25,page),Band("Item4","DetailBand","Detail",24,detail),Band("Item5","BottomMarginBand","BottomMargin",40)));
  // `XElement.ToString` writes no XML declaration, so the bytes are plain UTF-8 markup.
  return System.Text.Encoding.UTF8.GetBytes(report.ToString());
 }
}

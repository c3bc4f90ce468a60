/*
 * Builds the report layout as XML and returns it as UTF-8 bytes. The layout has one detail row for
 * code, name and balance, plus a header with a title and a notice. Every element gets a unique Ref
 * from a shared counter, and sibling elements are renamed Item1, Item2 and so on, which gives
 * their order within the serialized layout.
 */
using System.Xml.Linq;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
static class AccountingIncomeTemplate
{
internal static byte[] Bytes()
{
int reference=1;
// Ref uses the current counter value and then increments it, so Refs are unique but depend on the
// order in which elements are created.
static XAttribute Ref(ref int reference)=>new(nameof(Ref),reference++);
XElement L(string name,string text,int x,int y,int width,bool bind=false)
{
// Each binding owns a different Ref from its label.
var label=new XElement("Item1",Ref(ref reference),new XAttribute("ControlType","XRLabel"),new XAttribute("Name",name),new XAttribute("LocationFloat",$"{x}, {y}"),new XAttribute("SizeF",$"{width}, 22"),new XAttribute("Font","Tahoma, 9pt"),bind?new XElement("ExpressionBindings",new XElement("Item1",Ref(ref reference),new XAttribute("EventName","BeforePrint"),new XAttribute("PropertyName","Text"),new XAttribute("Expression",text))):new XAttribute("Text",text));
return label;
}
var code=L("Code","[Kod]",0,0,55,true);
var name=L("AccountName","[Adi]",55,0,490,true);
var amount=L("Amount","[Bakiye]",545,0,160,true);
// Sibling controls are renamed in sequence because L always names an element Item1.
amount.Name="Item3";amount.SetAttributeValue("TextAlignment","MiddleRight");amount.SetAttributeValue("TextFormatString","{0:N2}");
name.Name="Item2";
// Rows with an empty Kod are printed in bold.
foreach(var element in new[]{code,name,amount})element.Element("ExpressionBindings")!.Add(new XElement("Item2",Ref(ref reference),new XAttribute("EventName","BeforePrint"),new XAttribute("PropertyName","Font"),new XAttribute("Expression","Iif(IsNullOrEmpty([Kod]), 'Tahoma, 9pt, style=Bold', 'Tahoma, 9pt')")));
var title=L("Title","Gelir Tablosu",0,0,705);
var subtitle=L("StoredNotice","Kayıtlı hesap sonuçları · Tarih aralığı son Hesapla işlemiyle belirlenir.",0,25,705);subtitle.Name="Item2";
// When a band has no controls, the null content is omitted, so margin bands serialize without a
// Controls element.
XElement Band(string type,string name,int height,XElement[] controls)=>new("Item1",Ref(ref reference),new XAttribute("ControlType",type),new XAttribute("Name",name),new XAttribute("HeightF",height),controls.Length==0?null:new XElement("Controls",controls));
var bands=new[]{Band("DetailBand","Detail",22,[code,name,amount]),Band("TopMarginBand","Top",40,[]),Band("BottomMarginBand","Bottom",40,[]),Band("ReportHeaderBand","Header",52,[title,subtitle])};
for(int i=0;i<bands.Length;i++)bands[i].Name="Item"+(i+1);
// The root Ref is taken last, after all the child Refs. The page is 827 by 1169 with A4 paper.
var doc=new XElement("XtraReportsLayoutSerializer",new XAttribute("SerializerVersion","24.1.6.0"),Ref(ref reference),new XAttribute("ControlType","DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1"),new XAttribute("Name","XtraReportAccountingIncomeWeb"),new XAttribute("DataMember","Table1"),new XAttribute("PaperKind","A4"),new XAttribute("PageWidth","827"),new XAttribute("PageHeight","1169"),new XAttribute("Margins","60, 60, 40, 40"),new XAttribute("Version","24.1"),new XElement("Bands",bands));
// XDocument.ToString writes no XML declaration, so the bytes start directly with the root element.
return System.Text.Encoding.UTF8.GetBytes(new XDocument(doc).ToString());
}
}

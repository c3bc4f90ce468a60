/*
 * Builds a DevExpress XtraReports layout as XML and returns it as UTF-8 bytes, for a landscape A4
 * tree work order printout. The `operations` flag picks one of two column sets: operation rows or
 * material rows. One `reference` counter is threaded by `ref` through every `Label` and `Xr` call,
 * so each serialized control gets its own `Ref` value.
 */
using System.Xml.Linq;

namespace Allevik.Platform.Server;

internal static class TreeWorkOrderReportTemplate
{
    internal static byte[] Bytes(bool operations)
    {
        // Starts at 1 and rises by one in every `Xr` call. Nested controls are built before the
        // element that holds them, so they get lower numbers, and the root report element gets the
        // highest.
        var reference = 1;
        // Each tuple holds the data field, the column title, the width and a numeric flag.
        // Operation widths sum to 1000 plus five 3-unit gaps, giving 1015. Material widths sum to
        // 960 plus three gaps, giving 969. Both fit inside the 1040 width of the header labels.
        var fields = operations ? new[]{("SiraNo","Sıra",80,true),("OperasyonNo","Operasyon No",150,false),("OperasyonAdi","Operasyon Adı",340,false),("HazirlikSuresiDk","Hazırlık (dk)",140,true),("IslemSuresiDk","İşlem (dk)",140,true),("KalemMiktar","Miktar",150,true)} : new[]{("MalzemeKodu","Malzeme Kodu",180,false),("MalzemeAdi","Malzeme Adı",460,false),("Miktar","Miktar",180,true),("Birim","Birim",140,false)};
        // The header rows sit at y 0, 30, 60 and 90. The date and quantity labels share row 60,
        // placed side by side at x 0 (width 470) and x 480 (width 550).
        var header=new XElement("Controls", Label("Item1","'ÜRÜN AĞACI İŞ EMRİ · ' + [No]",0,0,1040,false,ref reference),Label("Item2","[MalzemeKodu] + ' · ' + [MalzemeAdi]",30,0,1040,false,ref reference),Label("Item3","'Tarih: ' + FormatString('{0:dd.MM.yyyy HH:mm}',[Tarih])",60,0,470,false,ref reference),Label("Item4","'Miktar: ' + FormatString('{0:N2}',[Miktar]) + ' ' + [Brm]",60,480,550,false,ref reference),Label("Item5","IsNull([CariKodu],'') + ' · ' + IsNull([CariAdi],'')",90,0,1040,false,ref reference));
        var titles=new XElement("Controls");
        var values=new XElement("Controls");
        var left=0;
        var index=1;
        // Each field adds a title label and a value label with the same name, x and width, so
        // headers line up with detail values. Titles always pass `false`, so only values get right
        // alignment and N2 formatting. For operations the x positions run 0, 83, 236 and so on,
        // because `left` grows by the width plus 3.
        foreach(var field in fields){titles.Add(Label("Item"+index,"'"+field.Item2+"'",0,left,field.Item3,false,ref reference));values.Add(Label("Item"+index,"["+field.Item1+"]",0,left,field.Item3,field.Item4,ref reference));left+=field.Item3+3;index++;}
        // Band order is top margin, report header, column titles, one detail row per record,
        // report footer, then bottom margin.
        var report=Xr("XtraReportsLayoutSerializer","DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1",new object[]{new XAttribute("SerializerVersion","24.1.6.0"),new XAttribute("Version","24.1"),new XAttribute("Name","TreeWorkOrder"),new XAttribute("PageWidth","1169"),new XAttribute("PageHeight","827"),new XAttribute("Landscape","true"),new XAttribute("PaperKind","A4"),new XAttribute("Margins","40,40,40,40"),new XElement("Bands",Xr("Item1","TopMarginBand",new object[]{new XAttribute("HeightF","40")},ref reference),Xr("Item2","ReportHeaderBand",new object[]{new XAttribute("HeightF","125"),header},ref reference),Xr("Item3","PageHeaderBand",new object[]{new XAttribute("HeightF","30"),titles},ref reference),Xr("Item4","DetailBand",new object[]{new XAttribute("HeightF","30"),values},ref reference),Xr("Item5","ReportFooterBand",new object[]{new XAttribute("HeightF","75"),new XElement("Controls",Label("Item1","[Aciklama]",0,0,1040,false,ref reference),Label("Item2","'Sipariş: ' + IsNull([SiparisNo],'')",35,0,1040,false,ref reference))},ref reference),Xr("Item6","BottomMarginBand",new object[]{new XAttribute("HeightF","40")},ref reference))},ref reference);
        return System.Text.Encoding.UTF8.GetBytes(report.ToString());
    }
    private static XElement Xr(string name,string control,object[] content,ref int reference)=>new(name,new XAttribute("Ref",reference++),new XAttribute("ControlType",control),content);
    /// <summary>
    /// `Name` combines the item name with the counter value before `Xr` increments it. For example,
    /// "Item1" with reference 3 gives "Item13", which keeps names apart across bands.
    /// </summary>
    private static XElement Label(string name,string expression,int y,int x,int width,bool number,ref int reference)=>Xr(name,"XRLabel",new object[]{new XAttribute("Name",name+reference),new XAttribute("LocationFloat",$"{x},{y}"),new XAttribute("SizeF",$"{width},25"),new XAttribute("Font","Arial, 9pt"),new XAttribute("CanGrow","true"),new XAttribute("Multiline","true"),new XAttribute("TextAlignment",number?"TopRight":"TopLeft"),new XAttribute("TextFormatString",number?"{0:N2}":"{0}"),new XElement("ExpressionBindings",new XElement("Item1",new XAttribute("EventName","BeforePrint"),new XAttribute("PropertyName","Text"),new XAttribute("Expression",expression)))},ref reference);
}

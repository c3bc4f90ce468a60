/*
 * Turns a parsed document into table rows for import. Discount and Series are standalone helpers.
 * Build reads the document's Mode: 0 makes a sales invoice, any other value a material slip. It
 * fills one header row, then one detail row per resolved line priced by
 * ErpImportedInvoiceRules.Amounts, then a receivable movement for sales invoices with a positive
 * customer id. Line totals are summed in the loop and written to the header only after it, and
 * company or customer flags count only when they hold a boxed true.
 */
namespace Allevik.Platform.Application;

using System;
using System.Collections.Generic;
using System.Globalization;

public static class VisionPlusFinancialRules
{
    /// <summary>
    /// Gives amount as a percentage of net, capped at 100, so 25 of 200 gives 12.5. A null argument
    /// throws InvalidOperationException from Value and a zero net throws DivideByZeroException, and
    /// both return 0. Results below zero are not clamped.
    /// </summary>
    public static decimal Discount(decimal? amount, decimal? net)
    {
        try { return Math.Min(100m, amount!.Value / net!.Value * 100m); } catch (Exception exc) when (exc is InvalidOperationException or ArithmeticException) { return 0m; }
    }
    /// <summary>
    /// Reads a column as an int with invariant culture, so a missing key or a null value becomes 0.
    /// </summary>
    private static int I(IReadOnlyDictionary<string, object?> row,string key)=>Convert.ToInt32(row.GetValueOrDefault(key)??0,CultureInfo.InvariantCulture);
    public static (int SeriesNumber,int SeriesCounter) Series(int mode,IReadOnlyDictionary<string,object?> customer,IReadOnlyDictionary<string,object?> company)
    {
        // For a nonzero mode the result is (16,10) only when the company uses e-invoicing and the
        // customer takes e-dispatch. Otherwise it is 3, with counter 18 for mode 1 and 16 for any
        // other mode, the same Turu values Build picks for those modes.
        if(mode!=0)return company.GetValueOrDefault("EfaturaKullanicisi") is true&&customer.GetValueOrDefault("EIrsaliye") is true?(16,10):(3,mode==1?18:16);
        if(customer.GetValueOrDefault("Efatura") is true)return(16,1);
        // Both the tax and identity fields must be strings and at least one must be non-empty. A
        // null in either field fails the pattern and falls through to (3,8).
        if(company.GetValueOrDefault("EarsivKullanicisi") is true&&customer.GetValueOrDefault("VergiNo") is string tax&&customer.GetValueOrDefault("TckNo") is string id&&(tax!=""||id!=""))return(16,2);
        return(3,8);
    }
    public static ImportedRecordGraph Build(VisionPlusDocument doc,string number,DateTime due,IReadOnlyDictionary<string,object?> customer,
        int branch,int sales,IReadOnlyDictionary<string,object?> warehouse,IReadOnlyDictionary<string,object?> company,VisionPlusResolvedLine[] lines,ImportedRecordActor actor)
    {
        // Mode 0 gives kind 8, mode 1 gives 18 and any other mode gives 16. lot_code is the
        // customer id, or 0 when absent.
        var sales_invoice=doc.Mode==0;var kind=sales_invoice?8:doc.Mode==1?18:16;var lot_code=I(customer,"CariId");
        var efatura=company.GetValueOrDefault("EfaturaKullanicisi") is true&&customer.GetValueOrDefault("Efatura") is true;
        // E-dispatch can only be true for slips, never for sales invoices.
        var eirsaliye=!sales_invoice&&company.GetValueOrDefault("EfaturaKullanicisi") is true&&customer.GetValueOrDefault("EIrsaliye") is true;
        var header=new Dictionary<string,object?>{["Muhasebelesti"]=false,["EklemeZamani"]=actor.Now,["EkleyenKullaniciAdiSoyadi"]=actor.UserName,["EkleyenKullaniciId"]=actor.UserId,
            ["BelgeNo"]=doc.Number,["Eirsaliye"]=eirsaliye,["GizliBelge"]=false,["CariId"]=lot_code,["Durumu"]=0,["EkKdv"]=0m,["Aciklama"]=doc.Description,
            ["GenelIskTutar1"]=0m,["GenelIsk1"]=0m,["TevfikatTutar"]=0m,["Masraf"]=0m,["No"]=number,["Ozelkod"]="Aktarım",["SirketKodu"]=actor.Company,
            ["Tarih"]=doc.Date,["Turu"]=kind,["MiktarBrutKg"]=0m,["MiktarNetKg"]=0m,["MiktarHacimDs"]=0m,["Vade"]=due,["BolumKodu"]=actor.Department,["AmbarId"]=I(warehouse,"ID")};
        if(sales_invoice)
        {
            foreach(var key in new[]{"BankaId","PersonelId","BankaHareketId","PersonelFisId","PersonelHareketId"})header[key]=0;
            foreach(var key in new[]{"GvStopajTutari","SgkPrimKesintisiTutari","BorsaTescilUcretTutari","IhracKayitliKdv"})header[key]=0m;
            foreach(var key in new[]{"Banka","Personel","Pesin","IhracKayitli"})header[key]=false;header["Efatura"]=efatura;
            // E-archive is set only when e-invoice is false, so the two flags never both hold.
            header["Earsivfatura"]=!efatura&&company.GetValueOrDefault("EarsivKullanicisi") is true;header["DovizTuru"]=1;header["DovizKuru"]=1m;
            header["CariSubeId"]=branch;header["PlasiyerId"]=sales;
            if(efatura)
            {
                header["EfaturaSenaryo"]=customer.GetValueOrDefault("EfaturaSenaryo");
                header["EfaturaSenaryoText"]=customer.GetValueOrDefault("EfaturaSenaryoText");
            }
        }
        else
        {
            header["FaturaId"]=0;
            // Kind 16 is labelled IADE and every other slip kind SATIS.
            if(company.GetValueOrDefault("EfaturaKullanicisi") is true)header["EirsaliyeTipiText"]=kind==16?"IADE":"SATIS";
            if(eirsaliye)
            {
                header["EirsaliyeSenaryo"]=customer.GetValueOrDefault("EfaturaSenaryo");
                header["EirsaliyeSenaryoText"]=customer.GetValueOrDefault("EfaturaSenaryoText");
            }
        }
        // The header is always record 0, and the detail and receivable records pass 0 in their
        // link entries.
        var records=new List<ImportedGraphRecord>{new(sales_invoice?"Belgeler":"MalzemeFisleri",sales_invoice?"BelgeId":"Id",header,[])};
        var gross=0m;var discount=0m;var net=0m;var tax=0m;
        foreach(var item in lines)
        {
            var line=item.Source;var unit=item.Unit;
            // Six discount slots are passed but only the first two carry line discounts. The Isk
            // loop below indexes Discounts up to position 5, so the result needs at least six
            // entries.
            var amounts=ErpImportedInvoiceRules.Amounts(line.Quantity,line.Price,line.Vat,[line.Discount1,line.Discount2,0m,0m,0m,0m]);
            // AnaMiktari converts to the base unit, so 3 units with factor 12 gives 36.
            var row=new Dictionary<string,object?>{["TeknikServisMalzemeId"]=0,["DovizTuru"]=1,["DovizKuru"]=1m,
                ["AmbarKodu"]=warehouse.GetValueOrDefault("AmbarKodu"),["MalzemeId"]=I(item.Material,"MalzemeId"),["Tarih"]=doc.Date,["No"]=number,
                ["GizliBelge"]=false,["AnaMiktari"]=line.Quantity*unit.Factor,["BolumKodu"]=actor.Department,["Brm"]=unit.Name,["BrmCarpani"]=unit.Factor,
                ["BrmFiyati"]=line.Price,["KdvOran"]=line.Vat,["BrmSira"]=unit.Sequence,["Aciklama"]=sales_invoice?line.Barcode:null,
                ["Brut"]=amounts.Gross,["EkKdv"]=0m,["PlasiyerId"]=sales_invoice?sales:null,["PersonelId"]=0,
                ["CariHesapId"]=lot_code,["CariHesapSubeId"]=sales_invoice?branch:null,["GirisCikisKodu"]=-1,["IskTutari"]=amounts.Discount,["Net"]=amounts.Net,
                ["Masraf"]=0m,["Miktar"]=line.Quantity,["Kdv"]=amounts.Tax,["BorsaTescilUcretOrani"]=0m,["SgkPrimKesintisiOrani"]=0m,
                ["GvStopajOrani"]=0m,["GenelIsk1"]=0m,["GenelIskTutar1"]=0m,["GenelTutar"]=amounts.Total,["IsTanimId"]=0,["IsTanimKalemDetayId"]=0,
                ["SirketKodu"]=actor.Company,["Turu"]=kind,["TevfikatPay"]=0m,["TevfikatPayda"]=0m,["TevfikatTutar"]=0m};
            for(var d=1;d<=6;d++){row["Isk"+d]=d==1?line.Discount1:d==2?line.Discount2:0m;row["Isk"+d+"Tutar"]=amounts.Discounts[d-1];}
            if(sales_invoice)
            {
                row["EkVergiTutari"]=0m;row["EkVergiKdvOrani"]=0m;row["EkVergiOrani"]=0m;row["ProjeId"]=0;row["DetayAciklama"]=null;
                row["DovizBirimFiyat"]=line.Price;row["DovizGenelTutar"]=amounts.Total;row["OdemeId"]=0;
                // When either exemption flag is on, a line whose first discount is 100 or more
                // gets exemption code 250.
                if(company.GetValueOrDefault("EfaturaKismiIstisnaOtoYapilsin") is true||company.GetValueOrDefault("EfaturaTamIstisnaOtoYapilsin") is true)
                    if(line.Discount1>=100m)row["KdvMuafiyetKodu"]="250";
            }
            records.Add(new("BelgeDetaylari","ID",row,sales_invoice
                ?[new("BelgeId",0)]
                :[new("BelgeId",0),new("IrsaliyeId",0)]));
            // Running totals feed the header once every line is processed.
            gross+=amounts.Gross;discount+=amounts.Discount;net+=amounts.Net;tax+=amounts.Tax;
        }
        // The grand total is net plus tax, so net 200 and tax 40 gives 240. The foreign-currency
        // total equals it because the rate is fixed at 1.
        header["Brut"]=gross;header["Isk"]=discount;header["Net"]=net;header["Kdv"]=tax;header["GenelToplam"]=net+tax;
        header["DovizGenelToplam"]=net+tax;
        // Slips set their currency fields only here, so a slip with no lines has none.
        if(lines.Length>0){header["DovizTuru"]=1;header["DovizKuru"]=1m;}
        // With no lines the warehouse id is dropped from the header.
        if(lines.Length==0)header.Remove("AmbarId");
        if(sales_invoice)header["EkVergiTutari"]=0m;
        // The receivable debits net plus tax, credits nothing and leaves the whole amount open.
        // Project and warehouse stay null when there are no lines.
        if(sales_invoice&&lot_code>0)
        {
            var receivable=new Dictionary<string,object?>{["Aciklama"]=doc.Description,["DovizTutar"]=net+tax,["BolumKodu"]=actor.Department,["CariId"]=lot_code,
                ["HareketModul"]=3,["SirketKodu"]=actor.Company,["Turu"]=28,["Tutar"]=net+tax,["Tarih"]=doc.Date,["KayitTarihi"]=actor.Now,["No"]=number,
                ["DovizKuru"]=1m,["DovizTuru"]=1,["Vade"]=due,["PlasiyerId"]=sales,["ProjeId"]=lines.Length>0?0:null,["BelgeOzelKodu"]="Aktarım",
                ["BelgeNo"]=number,["AmbarId"]=lines.Length>0?I(warehouse,"ID"):null,["GirisCikisKodu"]=-1,["Alacak"]=0m,["Borc"]=net+tax,["AcikTutar"]=net+tax,["GizliBelge"]=false,
                ["KaydedenKullanici"]=actor.UserName};
            records.Add(new("CariHareketleri","ID",receivable,[new("HareketBelgeId",0)]));
        }
        // The records keep their insertion order: header, details, then the optional receivable.
        return new(records.ToArray(),0);
    }
}

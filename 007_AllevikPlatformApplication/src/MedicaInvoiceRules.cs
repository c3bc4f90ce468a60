/*
 * Turns one Medica treatment document and its computed price into an ERP import graph of three
 * rows: a document header (Belgeler), one line item (BelgeDetaylari) and a customer account
 * movement (CariHareketleri). Amounts are computed once through ErpImportedInvoiceRules.Amounts
 * and reused in all three rows, so header, line and account debit carry the same net, tax and
 * total. A non-empty exemption code on the price marks the invoice as exempt and can zero its tax.
 */
using System.Collections.Generic;
using System.Globalization;
using Allevik.Platform.Application.Medica;
using static Allevik.Platform.Application.Medica.TreatmentIntegrationModel;

namespace Allevik.Platform.Application;

public static class MedicaInvoiceRules
{
    /// <summary>
    /// Missing keys and null values read as 0. Any other value goes through Convert.ToInt32 with
    /// invariant culture, so a non-numeric string throws.
    /// </summary>
    static int I(IReadOnlyDictionary<string, object> row, string key) => row.GetValueOrDefault(key) is { } v
        ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : 0;

    public static ImportedRecordGraph Build(
        MedicaDocument doc, MedicaNativePrice price, string number, int customerId, int salesId,
        IReadOnlyDictionary<string, object> material, int warehouseId, ImportedRecordActor actor,
        bool hidden, bool fullExemption)
    {
        var quantity = 1;
        var treatment = doc.Treatment ?? throw new ArgumentException("Medica tedavi bilgisi eksik.");
        var line = price.Line;
        // A material whose Turu is 0 or absent gives document type 8, and any other value gives 9.
        // The account movement later uses 20 plus this value.
        var turu = (short)(I(material, "Turu") == 0 ? 8 : 9);
        var date = treatment.CompletedAt;
        // The record date is CompletedAt, but the text shows UpdatedAt as day.month.year
        // hour:minute.
        var description = $"İlgili Hekim: {treatment.Assignee.FullName} | İşlem: {treatment.ClinicOperation.Name} | Tedavi Tarihi: {treatment.UpdatedAt:dd.MM.yyyy HH:mm}";
        // Six discount slots are passed, the last two zero, matching the Isk1–Isk6 columns filled
        // below.
        var amounts = ErpImportedInvoiceRules.Amounts(line.Miktar, line.Fiyat, line.KdvOrani, [line.Isk1, line.Isk2, line.Isk3, line.Isk4, 0m, 0m]);
        var exempted = price.Exemption != "";
        // Tax is zeroed only when the price is exempt and the caller asks for full exemption. For
        // example, net 100 and tax 20 give a total of 100 with fullExemption and 120 without it.
        var tax = exempted && fullExemption ? 0m : amounts.Tax;
        var total = tax + amounts.Net;
        // DovizGenelToplam divides by the rate only when the rate is positive, and otherwise
        // repeats the local total. For example, total 120 at rate 30 gives 4.
        var header = new Dictionary<string, object>
        {
            ["Muhasebelesti"] = false, ["EklemeZamani"] = actor.Now,
            ["EkleyenKullaniciAdiSoyadi"] = actor.UserName!, ["EkleyenKullaniciId"] = actor.UserId,
            ["BelgeNo"] = "Medicasimple", ["Efatura"] = false, ["Eirsaliye"] = false, ["Earsivfatura"] = true,
            ["GizliBelge"] = hidden, ["Tarih"] = date, ["ResmiFaturaCariId"] = 0, ["ResmiFaturaFarkli"] = false,
            ["YuvarlamaTutari"] = 0m, ["TuccarPlasiyerFaturasiCariEtkisiz"] = false, ["Maliyet"] = 0m,
            ["CariId"] = customerId, ["EfaturaSenaryo"] = 0, ["EfaturaSenaryoText"] = "EARSIVFATURA",
            ["EFaturaTipi"] = exempted ? 4 : 0, ["EfaturaTipiText"] = exempted ? "ISTISNA" : "SATIS",
            ["DovizTuru"] = price.Currency, ["DovizKuru"] = price.Rate, ["BankaId"] = 0, ["Banka"] = false,
            ["PersonelId"] = 0, ["Durumu"] = 0, ["EkKdv"] = 0m, ["Aciklama"] = description,
            ["GenelIskTutar1"] = 0m, ["GenelIsk1"] = 0m, ["IhracKayitli"] = false, ["IhracKayitliKdv"] = 0m,
            ["TevfikatTutar"] = 0m, ["Masraf"] = 0m, ["No"] = number, ["Ozelkod"] = doc.Reference,
            ["SirketKodu"] = actor.Company, ["Turu"] = turu, ["MiktarBrutKg"] = 0m, ["MiktarNetKg"] = 0m,
            ["MiktarHacimDs"] = 0m, ["CariSubeId"] = 0, ["Pesin"] = false, ["Vade"] = null!,
            ["BolumKodu"] = actor.Department, ["BankaHareketId"] = 0, ["Personel"] = false,
            ["PersonelFisId"] = 0, ["PersonelHareketId"] = 0, ["GvStopajTutari"] = 0m,
            ["SgkPrimKesintisiTutari"] = 0m, ["BorsaTescilUcretTutari"] = 0m, ["PlasiyerId"] = salesId,
            ["AmbarId"] = warehouseId, ["Brut"] = amounts.Gross, ["Isk"] = amounts.Discount,
            ["Net"] = amounts.Net, ["Kdv"] = tax, ["GenelToplam"] = total,
            ["DovizGenelToplam"] = price.Rate > 0 ? total / price.Rate : total
        };
        foreach (var k in new[]
        { "PerakendeCariAdi", "PerakendeCariAdres", "PerakendeCariIl", "PerakendeCariIlce", "PerakendeCariVergiDairesi", "PerakendeCariVknoTck",
          "PerakendeSahisAdi", "PerakendeSahisSoyadi", "OdemeIban", "OdemeSorumluVkNo", "OdemeNotu" }) header[k] = "";
        if (exempted)
        {
            header["KdvMuafiyetVar"] = true;
            header["KdvMuafiyetKodu"] = price.Exemption;
        }

        // A null line unit becomes an empty string. The resolved name and factor fill Brm and
        // BrmCarpani on the item.
        var resolvedUnit = InvoiceUnits.Resolve(material, new InvoiceLineInput(0, I(material, "MalzemeId"), line.Brm ?? "",
            line.Miktar, line.Fiyat, line.KdvOrani, [line.Isk1, line.Isk2, line.Isk3, line.Isk4, 0m, 0m], "", 1, quantity));
        // For the item's exemption code, an exempt invoice uses the line's own code. Otherwise,
        // any of the four discounts at exactly 100 gives 250, else the price's code, which is
        // empty in that case.
        var item = new Dictionary<string, object>
        {
            ["TeknikServisMalzemeId"] = 0, ["AmbarKodu"] = "0", ["MalzemeId"] = I(material, "MalzemeId"),
            ["Tarih"] = date, ["No"] = number, ["GizliBelge"] = hidden, ["AnaMiktari"] = line.Miktar,
            ["BolumKodu"] = actor.Department, ["Brm"] = resolvedUnit.Name, ["BrmCarpani"] = resolvedUnit.Factor,
            ["BrmFiyati"] = line.Fiyat, ["KdvOran"] = line.KdvOrani, ["BrmSira"] = 1,
            ["Aciklama"] = line.SatirAciklama, ["Brut"] = amounts.Gross, ["EkKdv"] = 0m, ["PlasiyerId"] = salesId,
            ["PersonelId"] = 0, ["CariHesapId"] = customerId, ["CariHesapSubeId"] = 0, ["GirisCikisKodu"] = -1,
            ["IskTutari"] = amounts.Discount, ["Net"] = amounts.Net, ["Masraf"] = 0m, ["Miktar"] = line.Miktar,
            ["TeklifId"] = 0, ["DetayAciklama"] = "", ["SiparisId"] = 0,
            ["KdvMuafiyetKodu"] = exempted ? line.KdvMuafiyetKodu : line.Isk1 == 100m || line.Isk2 == 100m || line.Isk3 == 100m || line.Isk4 == 100m ? "250" : price.Exemption,
            ["TevkifatKodu"] = "", ["EkVergiKodu"] = "", ["KapCinsi"] = "", ["Kdv"] = tax,
            ["BorsaTescilUcretOrani"] = 0m, ["SgkPrimKesintisiOrani"] = 0m, ["GvStopajOrani"] = 0m,
            ["GenelIsk1"] = 0m, ["GenelIskTutar1"] = 0m, ["GenelTutar"] = total,
            ["IsTanimId"] = line.IsTanimId, ["IsTanimKalemDetayId"] = line.IsTanimKalemDetayId,
            ["SirketKodu"] = actor.Company, ["Turu"] = turu, ["TevfikatPay"] = 0m, ["TevfikatPayda"] = 0m,
            ["TevfikatTutar"] = 0m, ["DovizKuru"] = price.Rate, ["DovizTuru"] = price.Currency,
            ["OdemeId"] = line.OdemeId
        };
        for (var i = 1; i <= 6; i++)
        {
            // Slots 5 and 6 always get a zero rate. Amounts come from Discounts by zero-based
            // position, so that list needs at least six entries.
            item["Isk" + i] = i switch { 1 => line.Isk1, 2 => line.Isk2, 3 => line.Isk3, 4 => line.Isk4, _ => 0m };
            item["Isk" + i + "Tutar"] = amounts.Discounts[i - 1];
        }
        // A non-exempt line still lacking a code gets 351 when its first discount is at least 100.
        // An example is Isk1 of 120 with no discount at exactly 100.
        if (!exempted && line.Isk1 >= 100 && string.IsNullOrEmpty(Convert.ToString(item["KdvMuafiyetKodu"])))
            item["KdvMuafiyetKodu"] = "351";
        // A zero rate makes the decimal division throw. The catch swallows it and leaves both
        // foreign-currency fields unset.
        try
        {
            item["DovizBirimFiyat"] = line.Fiyat / price.Rate;
            item["DovizGenelTutar"] = total / price.Rate;
        }
        catch (ArithmeticException) { }
        // The movement debits the whole total, credits nothing and leaves all of it open. Its
        // currency amount reuses the header value.
        var current = new Dictionary<string, object>
        {
            ["Aciklama"] = description, ["DovizTutar"] = header["DovizGenelToplam"],
            ["YuvarlamaTutari"] = 0m, ["OdemePlanlandi"] = false, ["BolumKodu"] = actor.Department,
            ["CariId"] = customerId, ["HareketModul"] = 3, ["SirketKodu"] = actor.Company,
            ["Turu"] = 20 + turu, ["Tutar"] = total, ["Tarih"] = date, ["KayitTarihi"] = actor.Now,
            ["No"] = number, ["DovizKuru"] = price.Rate, ["DovizTuru"] = price.Currency, ["Vade"] = null!,
            ["PlasiyerId"] = salesId, ["BelgeOzelKodu"] = doc.Reference, ["BelgeNo"] = number,
            ["AmbarId"] = warehouseId, ["GirisCikisKodu"] = -1, ["Alacak"] = 0m, ["Borc"] = total,
            ["AcikTutar"] = total, ["GizliBelge"] = hidden
        };
        // The header comes first. The detail and account rows reference it on BelgeId and
        // HareketBelgeId with value 0, matching its position.
        return new ImportedRecordGraph(new[]
        {
            new ImportedGraphRecord("Belgeler", "BelgeId", header),
            new ImportedGraphRecord("BelgeDetaylari", "ID", item, new ImportedGraphReference("BelgeId", 0)),
            new ImportedGraphRecord("CariHareketleri", "ID", current, new ImportedGraphReference("HareketBelgeId", 0))
        });
    }
}

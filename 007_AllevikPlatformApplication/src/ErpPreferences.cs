using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;

/// <summary>
/// Parameters missing from the saved JSON take these defaults, because System.Text.Json binds
/// constructor parameters by name. For example, an empty object yields all six discount fields
/// visible and receipt type 5.
/// </summary>
public sealed record ErpPreferences(
    bool SaveGridLayout = true,
    bool ShowClock = false,
    bool Discount1 = true,
    bool Discount2 = true,
    bool Discount3 = true,
    bool Discount4 = true,
    bool Discount5 = true,
    bool Discount6 = true,
    bool MaterialTreeVisible = true,
    int ProfessionalReceiptType = 5,
    PreAccounting.BalanceOptions? Balance = null,
    // Toptan fiyat listeleri KDV dahil fiyat modunda mi (ERP_SALES/PURCHASE_PRICE_VAT_INCLUDED).
    bool SalesPriceVatIncluded = false,
    bool PurchasePriceVatIncluded = false,
    // Hizli giris penceresi kullanici tercihleri (ERP_INVOICE_RAPID_*); null = henuz girilmemis.
    RapidEntryPreferences? RapidEntry = null
)
{
    /// <summary>
    /// Unknown JSON properties are collected here and written back on save, so keys this type does
    /// not model survive a round trip. Record equality compares this dictionary, like the other
    /// collections, by reference rather than by contents.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalSettings { get; init; }
    /// <summary>
    /// Has no initializer, so it stays null when the JSON lacks it.
    /// </summary>
    public IReadOnlyList<BandMenuPreference> BandMenu { get; init; }
    /// <summary>
    /// This default of 5 applies when the saved JSON has no value for it.
    /// </summary>
    public int ScreenLockMinutes { get; init; } = 5;
    // Faturada toplu kredi karti taksit ayrimi.
    public bool InvoiceSplitPayments { get; init; }
    // Fatura yapilinca dokumandaki musterinin odeme hatirlaticilarini
    // kapatma tercihi (varsayilan false).
    public bool InvoiceReminderControl { get; init; }
    // Odeme hatirlaticisi ERTELE/KAPAT tutanagi;
    // Until = ertele, Closed = kapat.
    public IReadOnlyDictionary<string, ReminderPreference> ReminderStates { get; init; }

    // Uretim tuketimleri malzeme maliyet muhasebesine dokulur mu.
    public bool? ProductionAdvancedRecipes { get; init; }
    public bool ProductionDocumentPreview { get; init; }
    // Enflasyon hesaplamasi icin secili yil ve ay.
    public string InflationYear { get; init; } = "";
    public string InflationMonth { get; init; } = "";
    // COA arayanda muhasebe kodlari KOD/TANIM sirali.
    public bool AccountingCodesSortByCode { get; init; }
    // Mahsup (fis turu) ekraninda secili fis.
    public int AccountingVoucherType { get; init; } = 90;
    // KolayBi aktarimda yoksa yeni cari ac (varsayilan true).
    public bool KolayBiCreateCustomers { get; init; } = true;
    public string KoskaCategory { get; init; } = "";
    // Dalbera Excel aktarim hatirlanan alanlari.
    public DalberaExcelRemembered DalberaExcel { get; init; }
    // Rapor filtre kutularindaki son degerler.
    public IReadOnlyDictionary<string, JsonElement> ReportFilterMemory { get; init; }
    // Bayi/e-fatura secilen entegrator.
    public DealerIntegrationPreferences DealerIntegration { get; init; }
    // Faturada iskonto kutu gorunurlugu.
    public bool DiscountVisible(int number) => number switch
    {
        1 => Discount1,
        2 => Discount2,
        3 => Discount3,
        4 => Discount4,
        5 => Discount5,
        6 => Discount6,
        _ => true
    };
}

public sealed record ReminderPreference(DateTime? Until = null, bool Closed = false);

namespace Allevik.Platform.Application;

/// <summary>
/// One line of the income statement (Gelir Tablosu). HesapKodu holds an account code prefix, or a
/// formula over the group letters when Hesapla is false; BA 0 adds and 1 subtracts. ToplamFx is not
/// stored and stays empty.
/// </summary>
public sealed record AccountingIncomeRow(int Id, string? Kod, string? Adi, string? Grup, string? HesapKodu, string? Aciklama,
    int? BA, int? Sira, bool? Hesapla, bool? GrupHesabi, decimal? Borc, decimal? Alacak, decimal? Bakiye, DateTime? HesaplanmaZamani,
    string ToplamFx);

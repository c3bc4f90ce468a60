namespace Allevik.Platform.Application;

/// <summary>
/// One line of the stored balance plan as printed: account code and name, group and sub group,
/// the side (true active, false passive, null a caption line), the English name, and the current
/// and previous period amounts with their date captions.
/// </summary>
public sealed record BalancePlanPrintRow(string Kod, string Adi, string Grup, string AltGrup, bool? Aktif, string NameEnglish,
    decimal MevcutDonem, decimal OncekiDonem, string MevcutDonemTarihleri, string OncekiDonemTarihleri);

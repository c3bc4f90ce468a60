namespace Allevik.Platform.Application;

/// <summary>
/// One customer's line of a risk analysis: its card risk state and limit, the exposure parts
/// computed at HesaplamaZamani, the notes and the risk approval form's print state. Id is the saved
/// detail row (0 until saved).
/// </summary>
public sealed record RiskAnalysisLine(int Id, int CariId, string CariKodu, string CariAdi, int RiskDurumu, decimal RiskLimiti, decimal AcikHesap, decimal CekRiski,
    decimal SenetRiski, decimal IrsaliyeRiski, decimal ToplamRisk, decimal KalanLimit, DateTime HesaplamaZamani, string SistemNotu = "", string YoneticiNotu = "",
    string KullaniciNotu = "", bool RiskAnalizFormuYazildi = false, DateTime? RiskAnalizFormuYazdirmaZamani = null, string RiskAnalizFormuYazdiran = "");

public static class RiskAnalysisRules
{
    /// <summary>
    /// The remaining limit: limit 1000 and total risk 1200 leave -200.
    /// </summary>
    public static decimal Remaining(decimal limit, decimal total) => limit - total;
    /// <summary>
    /// A fresh calculation replaces the figures of the line already in the draft; the line keeps its
    /// saved id, its notes and its print state.
    /// </summary>
    public static RiskAnalysisLine Merge(RiskAnalysisLine? current, RiskAnalysisLine calculated) => current is null ? calculated : calculated with
    {
        Id = current.Id, SistemNotu = current.SistemNotu, YoneticiNotu = current.YoneticiNotu, KullaniciNotu = current.KullaniciNotu,
        RiskAnalizFormuYazildi = current.RiskAnalizFormuYazildi, RiskAnalizFormuYazdirmaZamani = current.RiskAnalizFormuYazdirmaZamani, RiskAnalizFormuYazdiran = current.RiskAnalizFormuYazdiran
    };
}

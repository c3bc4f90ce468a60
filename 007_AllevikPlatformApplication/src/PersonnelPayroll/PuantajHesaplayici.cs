using System;
using System.Linq;

namespace Allevik.Platform.Application.PersonnelPayroll;

/// <summary>
/// One month's payroll of a person: the worker's insurance shares, the income and stamp tax after
/// the minimum-wage exemption, the net wage, and what is paid out after the deductions.
/// </summary>
public sealed record BordroHesaplamaSonucu(decimal BrutUcret, decimal SgkIsciPayi, decimal IssizlikIsciPayi, decimal GelirVergisiMatrahi,
    decimal GelirVergisi, decimal DamgaVergisi, decimal NetUcret, decimal OdenecekTutar);

/// <summary>
/// Payroll arithmetic over the snapshot set in PayrollScope: the month's constants of the company,
/// the person's insurance code and the tax bases of the year's earlier months.
/// </summary>
internal static class PuantajHesaplayici
{
    /// <summary>
    /// Cumulative yearly income tax brackets: the upper limit of each and its rate in percent.
    /// </summary>
    static readonly (decimal Limit, decimal Oran)[] Dilimler = [(158000, 15), (330000, 20), (1200000, 27), (4300000, 35), (decimal.MaxValue, 40)];

    static decimal R(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Tax on a yearly cumulative base, bracket by bracket.
    /// </summary>
    static decimal Vergi(decimal matrah)
    {
        decimal vergi = 0, alt = 0;
        foreach (var (limit, oran) in Dilimler)
        {
            if (matrah <= alt) break;
            vergi += (Math.Min(matrah, limit) - alt) * oran / 100;
            alt = limit;
        }
        return vergi;
    }

    public static decimal BruttenNetTutarGetir(decimal brut, int ay, int yil, int personelId, decimal oncekiMatrah) =>
        Hesapla(brut, ay, yil, personelId, oncekiMatrah).NetUcret;

    /// <summary>
    /// Searches the gross whose net is the given net, to the kuruş.
    /// </summary>
    public static decimal NettenBrutTutarGetir(decimal net, int ay, int yil, int personelId, decimal oncekiMatrah)
    {
        if (net <= 0) return 0;
        decimal alt = net, ust = net * 2;
        while (BruttenNetTutarGetir(ust, ay, yil, personelId, oncekiMatrah) < net) ust *= 2;
        while (ust - alt > 0.005m)
        {
            var orta = (alt + ust) / 2;
            if (BruttenNetTutarGetir(orta, ay, yil, personelId, oncekiMatrah) < net) alt = orta; else ust = orta;
        }
        return R(ust);
    }

    /// <summary>
    /// Missing hours are cut and overtime is paid at 1.5 times the hourly wage (monthly gross /
    /// monthly hours); bonuses and allowances are added to the gross. The deductions lower only
    /// the amount paid out. The incentive law changes the employer's share, not the worker's.
    /// </summary>
    public static BordroHesaplamaSonucu TamBordroHesapla(int personelId, int ay, int yil, decimal brutUcret, decimal aylikSaat, decimal fazlaMesaiSaat, decimal eksikSaat,
        decimal ikramiye, decimal prim, decimal yemekYardimi, decimal yolYardimi, int kanunId, decimal avans, decimal icra, decimal sendikaAidati, decimal bireyselEmeklilik, decimal digerKesinti)
    {
        var saatlik = aylikSaat > 0 ? brutUcret / aylikSaat : 0;
        var brut = R(brutUcret - eksikSaat * saatlik + fazlaMesaiSaat * saatlik * 1.5m + ikramiye + prim + yemekYardimi + yolYardimi);
        var sonuc = Hesapla(brut, ay, yil, personelId, 0);
        return sonuc with { OdenecekTutar = sonuc.NetUcret - avans - icra - sendikaAidati - bireyselEmeklilik - digerKesinti };
    }

    static BordroHesaplamaSonucu Hesapla(decimal brut, int ay, int yil, int personelId, decimal oncekiMatrah)
    {
        var data = PayrollScope.Current;
        // The latest constants of the company up to this month of the year.
        var sabit = data.PersonelBordroSabitleri.Where(c => c.SirketKodu == data.Company && c.Yil == yil && c.Ay <= ay).OrderByDescending(c => c.Ay).FirstOrDefault();
        var personel = data.Personel.FirstOrDefault(p => p.PersonelId == personelId);
        var sigorta = data.PersonelSigortaKodlari.FirstOrDefault(s => s.Id == personel?.SigortaKoduId);
        var sgkOran = sigorta?.IsciPayiOrani ?? (sabit?.SigortaPrimOranMalYaslilikVeOlumIsci ?? 9) + (sabit?.SigortaPrimOranGenelSaglikIsci ?? 5);
        var issizlikOran = sigorta?.IssizlikIsciPayiOrani ?? sabit?.SigortaPrimOranIssizlikSigortaIsci ?? 1;
        var damgaOran = sabit?.DamgaVergisiOrani ?? 0.759m;
        var asgari = sabit?.AsgariUcret16YasBuyukler ?? 33030;
        var kumulatif = oncekiMatrah + data.PersonelPuantaj.Where(p => p.PersonelId == personelId && p.Yil == yil && p.Ay < ay).Sum(p => p.GelirVergisiMatrahi ?? 0);

        var sgk = R(brut * sgkOran / 100);
        var issizlik = R(brut * issizlikOran / 100);
        var matrah = brut - sgk - issizlik;
        // The income and stamp tax of the minimum wage are exempt.
        var asgariMatrah = asgari - R(asgari * sgkOran / 100) - R(asgari * issizlikOran / 100);
        var asgariKumulatif = asgariMatrah * Math.Max(ay - 1, 0);
        var gelirVergisi = R(Math.Max(0, Vergi(kumulatif + matrah) - Vergi(kumulatif)
            - (Vergi(asgariKumulatif + Math.Min(matrah, asgariMatrah)) - Vergi(asgariKumulatif))));
        var damgaVergisi = R(Math.Max(0, brut - asgari) * damgaOran / 100);
        var net = brut - sgk - issizlik - gelirVergisi - damgaVergisi;
        return new(brut, sgk, issizlik, matrah, gelirVergisi, damgaVergisi, net, net);
    }
}

/*
 * Derives the single invoice line, currency code, exchange rate and exemption code for a Medica
 * treatment plan. The resulting price feeds MedicaInvoiceRules.Build, where a non-empty exemption
 * code makes the invoice exempt.
 */
using Allevik.Platform.Application.Medica;

namespace Allevik.Platform.Application;

public sealed record MedicaNativePrice(FaturaKalemiBasit Line, int Currency, decimal Rate, string Exemption);

public static class MedicaNativeRules
{
    /// <summary>
    /// Unknown or null codes fall back to 1, the same as TRY.
    /// </summary>
    public static int DovizTuruGetir(string IsoCode)
    {
        var DovizTuru = 1;
        if (IsoCode == "TRY")
            DovizTuru = 1;
        else if (IsoCode == "USD")
            DovizTuru = 2;
        else if (IsoCode == "EUR")
            DovizTuru = 3;
        else if (IsoCode == "GBP")
            DovizTuru = 5;
        return DovizTuru;
    }

    public static MedicaNativePrice Price(
        Allevik.Platform.Application.Medica.TreatmentIntegrationModel.RootObject plan,
        string unit, decimal? vat, int materialId, string country)
    {
        var toplamTutar = plan.RawPrice;
        var line = new FaturaKalemiBasit
        {
            Brm = unit,
            BrmSira = 1,
            KdvOrani = vat ?? 0,
            SatirAciklama = plan.ClinicOperation.SutName,
            MalzemeId = materialId,
            Miktar = 1,
            Fiyat = 0,
            Carpan = 1,
            DepoKodu = "0",
            Isk1 = 0,
            Isk2 = 0,
            Isk3 = 0,
            Isk4 = 0,
            TevfikatKodu = null
        };

        short DovizTuru = 1;
        decimal DovizKuru = 1;
        DovizTuru = (short)DovizTuruGetir(plan.Currency.IsoCode);

        // The invoiced total ends up as the larger of the raw price and a positive progress
        // payment. For example, raw 1000 and progress 800 give a total of 1000 and Isk1 of 20.
        if (toplamTutar == 0 && plan.ProgressPaymentAmount > 0)
            toplamTutar = plan.ProgressPaymentAmount;
        if (plan.ProgressPaymentAmount > toplamTutar)
            toplamTutar = plan.ProgressPaymentAmount;
        try
        {
            // A zero total makes this division throw, and the catch leaves Isk1 at 0.
            line.Isk1 = (1 - plan.ProgressPaymentAmount / toplamTutar) * 100;
        }
        catch
        {
        }

        try
        {
            // The rate is the exchanged amount per unit paid, for example 24000 / 800 = 30. A zero
            // payment throws, and the currency's Factor is used instead.
            DovizKuru = plan.ExchangedAmount / plan.ProgressPaymentAmount;
        }
        catch
        {
            DovizKuru = plan.Currency.Factor;
        }

        try
        {
            line.Fiyat = toplamTutar * DovizKuru;
        }
        catch
        {
            line.Fiyat = 0;
        }

        // Any country other than these spellings of Turkey gets zero VAT.
        if (country != "TR" && country != "Türkiye" && country != "TURKIYE" && country != "TÜRKİYE" && country != "TURKİYE")
            line.KdvOrani = 0;

        // Fiyat is treated as VAT-inclusive, so 30000 at 20 % becomes 25000.
        if (line.KdvOrani > 0)
            line.Fiyat = line.Fiyat / (1 + line.KdvOrani / 100);

        var muafiyetKodu = "";
        if (line.KdvOrani == 0)
        {
            muafiyetKodu = "351";
            line.KdvMuafiyetKodu = "351";
        }

        // A zero price is sent as fully discounted with exemption code 351.
        if (line.Fiyat == 0)
        {
            muafiyetKodu = "351";
            line.KdvMuafiyetKodu = "351";
            line.Isk1 = 100;
        }

        return new MedicaNativePrice(line, DovizTuru, DovizKuru, muafiyetKodu);
    }
}

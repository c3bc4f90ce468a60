namespace Allevik.Platform.Application;

/// <summary>
/// Fatura baskı yardımcıları.
/// </summary>
public static class InvoicePrintRules
{
    /// <summary>Fatura türünün adı.</summary>
    public static string TypeName(int type)
    {
        // Unknown types, including 11–19, return an empty string.
        return type switch
        {
            1 => "Alım Faturası",
            2 => "Müstahsil Makbuzu",
            3 => "Toptan Satış İade Faturası",
            4 => "Alınan Hizmet Faturası",
            5 => "Alınan Serbest Meslek Makbuzu",
            6 => "Alım İade faturası",
            7 => "Perakende Satış Fişi",
            8 => "Toptan Satış Faturası",
            9 => "Verilen Hizmet Faturası",
            10 => "Kesilen Serbest Meslek Makbuzu",
            _ => ""
        };
    }

    /// <summary>Etkin KDV oranı: KDV tutarının net tutara yüzde oranı; net sıfırsa sıfır.</summary>
    public static decimal EffectiveVat(decimal net, decimal tax)
    {
        // For example, net 200 with tax 36 gives 18. Midpoints round to even, so 18.5 becomes 18.
        return net == 0 ? 0 : decimal.Round(tax / (net / 100), 0, MidpointRounding.ToEven);
    }
}

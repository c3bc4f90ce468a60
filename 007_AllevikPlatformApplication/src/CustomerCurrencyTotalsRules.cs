using System;

namespace Allevik.Platform.Application;

public static class CustomerCurrencyTotalsRules
{
    /// <summary>
    /// The period must run forward within the years SQL Server datetime holds; status and hidden
    /// document choices are the fixed lists the screen offers.
    /// </summary>
    public static void Validate(CustomerCurrencyTotalsFilter f)
    {
        if (f is null || f.From.Date > f.To.Date || f.From.Year < 1753 || f.To.Year > 9998) throw new ArgumentException("Geçerli tarih aralığı seçin.");
        if (f.Status is not ("all" or "active" or "passive")) throw new ArgumentException("Cari durumu geçersiz.");
        if (f.Hidden is not ("all" or "normal" or "hidden")) throw new ArgumentException("Belge görünürlüğü geçersiz.");
    }
}

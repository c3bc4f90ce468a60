namespace Allevik.Platform.Application.PreAccounting;

/// <summary>The checks on a pre-accounting balance sheet print request.</summary>
public static class PreAccountingBalanceRules
{
    /// <summary>A balance date SQL Server can hold and a hidden choice of 0, 1 or 2 (2 includes hidden documents).</summary>
    public static void Validate(BalanceRequest request)
    {
        if (request.Date.Year is < 1753 or > 9999 || request.Hidden is < 0 or > 2)
            throw new ArgumentException("Ön muhasebe bilanço tarihi veya gizli belge seçimi geçersiz.");
    }
}

namespace Allevik.Platform.Application;

/// <summary>
/// One ERP currency (dbo.Dovizturleri): its number, the currency whose rate it uses and its
/// central bank code such as "USD".
/// </summary>
public sealed record BankLiveCurrency(short DovizTuru, short KurDovizTuru, string MerkezBankasıKodu)
{
    /// <summary>
    /// The record id the clients send for a currency, which is its number.
    /// </summary>
    public int RecId => DovizTuru;
}

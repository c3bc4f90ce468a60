namespace Allevik.Platform.Application;

/// <summary>
/// A currency definition: its code, the currency its rate is read in and the central bank code.
/// </summary>
public sealed record BankLiveCurrency(short DovizTuru, short KurDovizTuru, string MerkezBankasıKodu);

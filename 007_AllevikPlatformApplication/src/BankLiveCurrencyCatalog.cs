/*
 * Holds the read-only currency list that CanliParaBirimindenDovizTuru searches by code.
 */
namespace Allevik.Platform.Application;
public sealed record BankLiveCurrencyCatalog(IReadOnlyList<BankLiveCurrency> Dovizturleri);

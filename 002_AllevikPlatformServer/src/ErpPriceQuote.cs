/*
 * Holds one resolved ERP price with its scale, currency conversion inputs and unit factor, plus
 * optional extras set at construction such as a default invoice currency and measurements.
 */
namespace Allevik.Platform.Server
{
internal sealed record ErpPriceQuote(decimal Price, string Source, int PriceScale, int CurrencyId, string Currency, decimal OriginalPrice, decimal ExchangeRate, DateTime? RateDate, string RateKind, decimal UnitFactor)
{
	internal bool HasCurrencySource { get; init; }
	public Allevik.Platform.Application.InvoiceCurrency? DefaultCurrency { get; init; }
	/// <summary>
	/// Uses the invariant culture, so the text always has a period as the decimal separator
	/// whatever the server locale.
	/// </summary>
	public string PriceText => Price.ToString(System.Globalization.CultureInfo.InvariantCulture);
	internal string CustomerMaterialCode { get; init; } = "";
	internal System.Collections.Generic.IReadOnlyDictionary<string, object>? Measurements { get; init; }
}
}

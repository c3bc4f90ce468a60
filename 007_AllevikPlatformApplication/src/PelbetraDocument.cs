/*
 * Wraps one imported record of any kind and reads number, customer, date and total from whichever
 * source object is set, tried in a fixed order.
 */
namespace Allevik.Platform.Application;

public sealed record PelbetraDocument(
    int Mode,
    int Index,
    PelbetraFatura? Invoice = null,
    PelbetraCariSatir? Customer = null,
    PelbetraTahsilat? Collection = null,
    PelbetraUrun? Product = null,
    string? ManualNumber = null)
{
    public string Number => Invoice?.Numara ?? Collection?.Numara ?? Customer?.LogoKodu ?? Product?.Kodu ?? "";

    /// <summary>
    /// Mode 2 and unknown modes get no prefix, so Reference is then just Number.
    /// </summary>
    public string Reference => (Mode switch
    {
        0 => "PelbetraF",
        1 => "PelbetraI",
        3 => "PelbetraKK",
        4 => "PelbetraNK",
        5 => "PelbetraCS",
        _ => ""
    }) + Number;

    /// <summary>
    /// Mode 1 maps to invoice type 3; every other mode maps to 8.
    /// </summary>
    public short InvoiceType => (short)(Mode == 1 ? 3 : 8);

    public string CustomerCode => Invoice?.CariKodu ?? Collection?.CariKodu ?? Customer?.LogoKodu ?? "";

    public DateTime Date => Invoice?.Tarih ?? Collection?.Tarih ?? default;

    public decimal Total => Invoice?.NetTutar ?? Collection?.Tutar ?? Product?.Kdv ?? 0;

    /// <summary>
    /// From mode 2 up, an empty ManualNumber falls back to Number; below 2 only null falls back,
    /// and BelgeNo is tried first.
    /// </summary>
    public string RecordNumber =>
        Mode >= 2 ? (!string.IsNullOrEmpty(ManualNumber) ? ManualNumber : Number) : ManualNumber ?? Invoice?.BelgeNo ?? Number;
}

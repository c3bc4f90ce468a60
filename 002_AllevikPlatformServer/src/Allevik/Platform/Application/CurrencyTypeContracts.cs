/*
 * Request bodies for editing currency types. A save carries a version string and the changed rows.
 * A command carries a version and one record id. A document request names an optional currency.
 * Numbers, decimals and dates use the Lenient wrapper types, while the other fields are plain
 * nullable strings.
 */
namespace Allevik.Platform.Application;

public sealed class CurrencyTypeChange
{
    public int ActiveRowId { get; set; }
    public int Id { get; set; }
    public string? Kodu { get; set; }
    public string? Aciklama { get; set; }
    public Allevik.Platform.Application.LenientString? AnaParaBirimi { get; set; }
    public string? Durum { get; set; }
    public Allevik.Platform.Application.LenientInt? Sira { get; set; }
    public Allevik.Platform.Application.LenientDecimal? Oran1 { get; set; }
    public Allevik.Platform.Application.LenientDecimal? Oran2 { get; set; }
    public Allevik.Platform.Application.LenientDecimal? Oran3 { get; set; }
    public Allevik.Platform.Application.LenientDecimal? Oran4 { get; set; }
    public string? DocumentNo { get; set; }
    public Allevik.Platform.Application.LenientDateTime? DocumentDate { get; set; }
}
public sealed class CurrencyTypeSave
{
    /// <summary>
    /// Defaults to an empty string, so a body without a version binds to "" rather than null; the
    /// same holds for Version in CurrencyTypeCommand.
    /// </summary>
    public string Version { get; set; } = "";
    public CurrencyTypeChange[] Rows { get; set; } = [];
}
public sealed class CurrencyTypeCommand
{
    public string Version { get; set; } = "";
    public int Id { get; set; }
}
public sealed class CurrencyTypeDocumentRequest
{
    public int? CurrencyId { get; set; }
}

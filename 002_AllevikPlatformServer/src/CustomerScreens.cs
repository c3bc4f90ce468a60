/*
 * Declares, as static ScreenDefinition values, the grid layout of two screens. Each pairs a key
 * and a title with an ordered column list. The customer cards list places the columns of
 * CustomerExtraColumns.All after its own fixed ones, so they come last in the grid.
 */
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

/// <summary>
/// A screen's key, title and grid columns, as the client lays the screen out.
/// </summary>
internal sealed record ScreenDefinition(string Key, string Title, IReadOnlyList<ScreenColumn> Columns);

/// <summary>
/// The customer cards screen (program 4-1-1): the list's columns, then its optional columns.
/// </summary>
internal static class CustomerScreen
{
    /// <summary>
    /// The fixed columns use English keys. The debit, credit, balance and currency balance columns
    /// pass an empty string where the text columns name a field, followed by "number" or "balance".
    /// District, phone, e-mail, tax number and currency balance are the fixed columns passed
    /// DefaultVisible: false.
    /// </summary>
    internal static readonly ScreenDefinition Definition = new("cariler", "Cari Kartları",
    [
        new("code", "Kodu", 110, "Kodu", Filterable: true, Sortable: true), new("name", "Adı", 260, "Adi", Filterable: true, Sortable: true),
        new("typeName", "Türü", 110, "Turu", Filterable: true, Sortable: true), new("usage", "Kullanım", 120, "KullanimAdi", Filterable: true, Sortable: true),
        new("sector", "Sektör", 120, "SektorAdi", Filterable: true, Sortable: true), new("city", "İl", 110, "Il", Filterable: true, Sortable: true),
        new("district", "İlçe", 110, "Ilce", Filterable: true, Sortable: true, DefaultVisible: false),
        new("phone", "Cep Tel", 120, "CepTel", Filterable: true, Sortable: true, DefaultVisible: false),
        new("email", "E-posta", 160, "Email", Filterable: true, Sortable: true, DefaultVisible: false),
        new("taxNumber", "Vergi No", 110, "VergiNo", Filterable: true, Sortable: true, DefaultVisible: false),
        new("debit", "Borç", 120, "", "number", Filterable: true, Sortable: true), new("credit", "Alacak", 120, "", "number", Filterable: true, Sortable: true),
        new("balance", "Bakiye", 120, "", "balance", Filterable: true, Sortable: true),
        new("currencyBalance", "Döviz Bakiye", 120, "", "balance", Filterable: true, Sortable: true, DefaultVisible: false),
        .. CustomerExtraColumns.All
    ]);
}

/// <summary>
/// The customer movements screen (program 4-2-5).
/// </summary>
internal static class CustomerMovementScreen
{
    /// <summary>
    /// Here the keys are the movement fields themselves. Bakiye passes an empty field and is
    /// sortable but not filterable, TuruSozel is neither, and the two date columns are sortable
    /// only. DovizBorc and DovizAlacak both name DovizTutar, so they draw on one field.
    /// </summary>
    internal static readonly ScreenDefinition Definition = new("cari-hareketleri", "Cari Hareketleri",
    [
        new("CariKodu", "Cari Kodu", 110, "Kodu", Filterable: true, Sortable: true), new("CariAdi", "Cari Adı", 220, "Adi", Filterable: true, Sortable: true),
        new("Tarih", "Tarih", 100, "Tarih", "date", Sortable: true), new("Vade", "Vade", 100, "Vade", "date", Sortable: true, DefaultVisible: false),
        new("No", "No", 90, "No", Filterable: true, Sortable: true), new("BelgeNo", "Belge No", 110, "BelgeNo", Filterable: true, Sortable: true),
        new("TuruSozel", "İşlem Türü", 180, "Turu", Sortable: false), new("Aciklama", "Açıklama", 240, "Aciklama", Filterable: true, Sortable: true),
        new("Borc", "Borç", 120, "Borc", "number", Filterable: true, Sortable: true), new("Alacak", "Alacak", 120, "Alacak", "number", Filterable: true, Sortable: true),
        new("Bakiye", "Bakiye", 120, "", "balance", Sortable: true),
        new("DovizTuruYazi", "Döviz", 70, "DovizTuru", Filterable: true, Sortable: true),
        new("DovizBorc", "Döviz Borç", 120, "DovizTutar", "number", Filterable: true, Sortable: true),
        new("DovizAlacak", "Döviz Alacak", 120, "DovizTutar", "number", Filterable: true, Sortable: true)
    ]);
}

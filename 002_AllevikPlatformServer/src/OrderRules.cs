using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// What an order turns into: "dispatch" makes a dispatch (sales 17, purchases 11), "invoice" and
/// "prepared-invoice" an invoice (sales 8, purchases 1).
/// </summary>
internal static class OrderConversionRules
{
    internal static bool Dispatch(string target) => target switch
    {
        "dispatch" => true,
        "invoice" or "prepared-invoice" => false,
        _ => throw new ArgumentException("Sipariş dönüşüm hedefi geçersiz.")
    };

    internal static int Type(string? kind, string target) => (OrderDocumentTypes.Get(kind).Kind, Dispatch(target)) switch
    {
        ("sales", true) => 17,
        ("sales", false) => 8,
        (_, true) => 11,
        _ => 1
    };
}

/// <summary>The range of an automatic order–invoice linking: at most a year, within SQL Server dates.</summary>
internal static class OrderAutoLinkRules
{
    internal static void Validate(OrderAutoLinkInput input)
    {
        if (input is null || input.From.Year < 1753 || input.To.Year > 9998 || input.From.Date > input.To.Date ||
            input.To.Date > input.From.Date.AddYears(1) || input.CustomerId < 0)
            throw new ArgumentException("Otomatik bağlantı tarih aralığı veya cari geçersiz.");
    }
}

/// <summary>The reservation column of an order line as the lists show it.</summary>
internal static class OrderReservationStatus
{
    internal static string Display(bool? reserved) => reserved switch
    {
        true => "Rezerve",
        false => "Rezerve değil",
        null => ""
    };
}

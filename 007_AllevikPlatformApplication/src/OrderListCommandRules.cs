namespace Allevik.Platform.Application;

/// <summary>
/// The commands of the order list's right-click menu: their titles, and which are the
/// administrator's (the realised-quantity repair).
/// </summary>
public static class OrderListCommandRules
{
    static readonly Dictionary<string, (string Title, bool Admin)> Commands = new()
    {
        ["close"] = ("Siparişi kapat", false),
        ["open"] = ("Siparişi aç", false),
        ["cancel-remaining"] = ("Kalan miktarları sevkten iptal et", false),
        ["restore-remaining"] = ("Sevk iptallerini geri al", false),
        ["repair-realised"] = ("Gerçekleşen miktarları yeniden hesapla", true)
    };

    public static string Title(string action) =>
        action != null && Commands.TryGetValue(action, out var command) ? command.Title : throw new ArgumentException("Sipariş komutu geçersiz.");

    public static bool Admin(string action) => Commands.TryGetValue(action ?? "", out var command) && command.Admin;
}

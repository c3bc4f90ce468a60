namespace Allevik.Platform.Application;

/// <summary>Sipariş/irsaliye/fiş açıklama satırı: satır id + başlık + detay.</summary>
public sealed record OrderDescriptionLine(int Id, string Description, string DetailDescription);

namespace Allevik.Platform.Server;

/// <summary>The quick price screen's options sent back with a save (QuickPriceSave).</summary>
internal sealed class QuickPriceOptions
{
}

/// <summary>The quick price screen's switches sent back with a save (QuickPriceSave).</summary>
internal sealed record QuickPriceSwitches;

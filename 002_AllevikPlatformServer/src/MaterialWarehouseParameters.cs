using System.Globalization;

namespace Allevik.Platform.Server;

/// <summary>
/// One warehouse's stock parameters: Negative is NegatifSeviyeDurumu, Safe is GuvenliStokDurum,
/// Minimum/Maximum are GuvenliStok/MaxStok as invariant-culture text.
/// </summary>
internal sealed record MaterialWarehouseParameterRow(int Id, string Code, string Name, int Negative, int Safe, string Minimum, string Maximum);

internal sealed record MaterialWarehouseParameterSave(string Version, MaterialWarehouseParameterRow[] Items);

internal static class MaterialWarehouseParameters
{
    /// <summary>
    /// Every row must name a warehouse of the snapshot, once; flags are 0 or 1; amounts are
    /// non-negative numbers and the maximum, when set, is not below the minimum.
    /// </summary>
    internal static void Validate(MaterialWarehouseParameterSave input, IReadOnlyCollection<MaterialWarehouseParameterRow> current)
    {
        if (input.Items is null || input.Items.Length == 0) throw new ArgumentException("Ambar parametresi gönderilmedi.");
        if (input.Items.Select(r => r.Id).Distinct().Count() != input.Items.Length) throw new ArgumentException("Aynı ambar birden çok kez gönderildi.");
        foreach (var row in input.Items)
        {
            if (!current.Any(c => c.Id == row.Id)) throw new ErpAccessDeniedException();
            if (row.Negative is not (0 or 1) || row.Safe is not (0 or 1)) throw new ArgumentException("Ambar parametresi durumu geçersiz.");
            decimal minimum = Amount(row.Minimum), maximum = Amount(row.Maximum);
            if (maximum != 0 && maximum < minimum) throw new ArgumentException("En çok stok güvenli stoktan küçük olamaz.");
        }
    }

    /// <summary>
    /// Empty text is 0; anything else must be a non-negative invariant-culture number.
    /// </summary>
    internal static decimal Amount(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value < 0) throw new ArgumentException("Stok miktarı geçersiz: " + text);
        return value;
    }
}

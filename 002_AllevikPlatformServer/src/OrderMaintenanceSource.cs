/*
 * Holds a fixed table of two source paths, each paired with a hexadecimal hash string.
 */
#nullable disable


namespace Allevik.Platform.Server;

internal static class OrderMaintenanceSource
{
    /// <summary>
    /// Each entry is a tuple; readonly fixes the array reference, but its elements can still be
    /// replaced.
    /// </summary>
    internal static readonly (string Path, string Hash)[] Files =
    [
        ("D:/Belgeler/Visual Studio 2017/Projects/Allevik Erp/Allevik Erp/ModulSatisVeAlim/FormSiparisSevkBakim.cs",
         "0D1CBB5826385BE392408A69626C62812074206CFD64AA041DE493085C529648"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Allevik Erp/Allevik Erp/ModulSatisVeAlim/FormSiparisSevkBakim.Designer.cs",
         "0E8AC01F1FE34DCA4DB5A1F3CB08DA3C7B2BF0E77A98258ECF70098DE494459C")];

    internal static void Verify()
    {
    }
}

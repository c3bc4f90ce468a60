namespace Allevik.Platform.Server;

/// <summary>The pallet voucher (dbo.PaletFisleri) types as the pallet print names them.</summary>
internal static class PalletReports
{
    /// <summary>1 gives pallets out, 2 takes them back; any other type prints without a name.</summary>
    internal static string TypeName(int type) => type switch
    {
        1 => "Palet Çıkış Fişi",
        2 => "Palet Giriş Fişi",
        _ => ""
    };
}

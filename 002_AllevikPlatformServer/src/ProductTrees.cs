using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The product tree screen (UrunAgaclari, UrunAgaciDetaylari, UrunAgacOperasyonlari): its field
/// lists and the rules its store shares.
/// </summary>
internal static class ProductTrees
{
    internal static readonly ProductionField[] Header =
    [
        new("No", "No", "text"), new("Adi", "Adı", "text"), new("Tarih", "Tarih", "date"), new("AnaMalzemeId", "Ana Ürün", "integer"),
        new("Miktar", "Miktar", "decimal"), new("Birim", "Birim", "text"), new("BirimSira", "Birim Sıra", "integer"), new("BirimCarpan", "Birim Çarpanı", "decimal"),
        new("AmbarId", "Ambar", "integer"), new("Oncelik", "Öncelik", "integer"), new("AgacTipi", "Ağaç Tipi", "integer"), new("Aktif", "Aktif", "checkbox"),
        new("OzelKodu", "Özel Kod", "text"), new("SonUrunKaliteKontrolSetiId", "Son Ürün Kalite Kontrol", "integer"),
        new("AlttakiSeriNumarasiUretimeTasinsin", "Alttaki Seri Numarası Üretime Taşınsın", "checkbox"), new("UretimSeriDavranimi", "Üretim Seri Davranışı", "integer"),
        new("Aciklama", "Açıklama", "text")
    ];

    internal static readonly ProductionField[] Lines =
    [
        new("MalzemeId", "Malzeme", "integer"), new("UstAgacDetayId", "Üst Kalem", "integer"), new("BrutMiktar", "Brüt Miktar", "decimal"), new("NetMiktar", "Net Miktar", "decimal"),
        new("Brm", "Birim", "text"), new("BrmSira", "Birim Sıra", "integer"), new("BrmCarpan", "Birim Çarpanı", "decimal"), new("KarsilamaSekli", "Karşılama Şekli", "integer"),
        new("HizmetKalemi", "Hizmet", "checkbox"), new("HizmetFiyat", "Hizmet Fiyatı", "decimal"), new("GCKod", "Girdi / Çıktı", "integer"),
        new("VaryantMalzemeTabloId", "Varyant", "integer"), new("TuketimOperasyonId", "Tüketim Operasyonu", "integer"), new("KaliteKontrolId", "Kalite Kontrol", "integer"),
        new("AmbarKodu", "Ambar", "text"), new("IsIstasyonId", "İş İstasyonu", "integer"), new("ParcaTanimi", "Parça Tanımı", "text"), new("Sira", "Sıra", "integer"),
        new("Aciklama", "Açıklama", "text")
    ];

    internal static readonly ProductionField[] Operations =
    [
        new("OperasyonId", "Operasyon", "integer"), new("UstId", "Üst Operasyon", "integer"), new("AgacDetayId", "Kalem", "integer"), new("SiraNo", "Sıra No", "integer"),
        new("HazirlikSuresiDk", "Hazırlık Süresi (dk)", "decimal"), new("BirimIslemSuresiDk", "Birim İşlem Süresi (dk)", "decimal"), new("DagitimAgirligi", "Dağıtım Ağırlığı", "decimal"),
        new("OzelMakineId", "Özel Makine", "integer"), new("Fason", "Fason", "checkbox"), new("IsIstasyonId", "İş İstasyonu", "integer"), new("Aciklama", "Açıklama", "text")
    ];

    /// <summary>
    /// KarsilamaSekli texts by their code.
    /// </summary>
    internal static readonly string[] Supply = ["Stoktan", "Üretimden İş Emri İle"];

    /// <summary>
    /// Material types (Malzemeler.Turu) a lookup kind lists: produced products (2, 3), tree materials
    /// (all but services, material/service classes and deposits) and services (4). Any other kind is
    /// an ArgumentException.
    /// </summary>
    internal static int[] MaterialTypes(string kind) => kind switch
    {
        "products" => [2, 3],
        "materials" => [0, 1, 2, 3],
        "services" => [4],
        _ => throw new ArgumentException("Malzeme listesi türü geçersiz.")
    };

    /// <summary>
    /// Route materials take any type but services and classes (4, 5, 6), like their lookup.
    /// </summary>
    internal static bool AllowsMaterial(string kind, int type) => kind == "route-materials" ? type is not (4 or 5 or 6) : MaterialTypes(kind).Contains(type);

    /// <summary>
    /// Waste is gross less net, never below 0.
    /// </summary>
    internal static decimal Waste(decimal gross, decimal net) => Math.Max(0m, gross - net);

    /// <summary>
    /// Each row's depth under its parent chain (0 = top level, parent 0). A parent that is not in
    /// the rows, a loop or a chain deeper than 100 is an ArgumentException.
    /// </summary>
    internal static Dictionary<int, int> HierarchyDepths(IEnumerable<(int Id, int Parent)> rows)
    {
        var parents = rows.ToDictionary(r => r.Id, r => r.Parent);
        var depths = new Dictionary<int, int>();
        foreach (var id in parents.Keys)
        {
            int depth = 0;
            for (int at = parents[id]; at != 0; at = parents[at])
            {
                if (!parents.ContainsKey(at)) throw new ArgumentException("Üst kalem bu ağaçta yok.");
                if (++depth > 100) throw new ArgumentException("Ağaç hiyerarşisinde döngü var.");
            }
            depths[id] = depth;
        }
        return depths;
    }
}

/// <summary>
/// The production route screen of a tree: route lines (UrunAgacUretimHatti), their material
/// in/outs (UrunAgacUretimHattiMalzemeGc) and operations (UrunAgacUretimHattiOperasyon).
/// </summary>
internal static class ProductTreeRoutes
{
    internal static readonly ProductionField[] Routes =
    [
        new("HatId", "Üretim Hattı", "integer"), new("SiraNo", "Sıra No", "integer"), new("KaliteKontrolKriterId", "Kalite Kontrol", "integer"), new("Aciklama", "Açıklama", "text")
    ];

    internal static readonly ProductionField[] Materials =
    [
        new("UrunAgacHatDetayId", "Rota", "integer"), new("MalzemeId", "Malzeme", "integer"), new("GCKod", "Giriş / Çıkış", "integer"), new("Miktar", "Miktar", "decimal"),
        new("Brm", "Birim", "text"), new("BrmSira", "Birim Sıra", "integer"), new("BrmCarpan", "Birim Çarpanı", "decimal"), new("AmbarId", "Ambar", "integer"), new("Aciklama", "Açıklama", "text")
    ];

    internal static readonly ProductionField[] Operations =
    [
        new("UrunAgacHatDetayId", "Rota", "integer"), new("OperasyonId", "Operasyon", "integer"), new("SiraNo", "Sıra No", "integer"), new("OzelMakineId", "Özel Makine", "integer"),
        new("HazirlikSuresiDk", "Hazırlık Süresi (dk)", "decimal"), new("BirimIslemSuresiDk", "Birim İşlem Süresi (dk)", "decimal"), new("Aciklama", "Açıklama", "text")
    ];
}

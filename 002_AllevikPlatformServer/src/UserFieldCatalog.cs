using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>A user card field: its dbo.Kullanicilar column, label, kind (text, boolean, number), tab and default.</summary>
internal sealed record UserField(string Key, string Label, string Kind, string Tab, JsonElement Default);

/// <summary>
/// The fields of the user card. The columns are those the server reads from dbo.Kullanicilar; a
/// field whose column is missing is shown as absent and cannot be saved.
/// </summary>
internal sealed class UserFieldCatalog
{
    static JsonElement Json(string value) => JsonDocument.Parse(value).RootElement.Clone();
    static UserField Text(string key, string label, string tab) => new(key, label, "text", tab, Json("\"\""));
    static UserField Number(string key, string label, string tab) => new(key, label, "number", tab, Json("null"));
    static UserField Flag(string key, string label, string tab) => new(key, label, "boolean", tab, Json("false"));

    internal IReadOnlyList<UserField> Fields { get; } =
    [
        Text("KullaniciAdi", "Kullanıcı Adı", "Genel"), Text("AdiSoyadi", "Adı Soyadı", "Genel"), Flag("AdminYetki", "Admin Yetkisi", "Genel"),
        Number("YetkiGrubuId", "Yetki Grubu", "Genel"), Number("DepartmanId", "Departman", "Genel"), Number("OndegerSemaMenuId", "Öndeğer Menü Şeması", "Genel"),
        Text("AktifSirket", "Öndeğer Şirket", "Öndeğerler"), Text("AktifBolum", "Öndeğer Bölüm", "Öndeğerler"), Text("AktifAmbarKodu", "Öndeğer Ambar", "Öndeğerler"),
        Number("BagliPersonelId", "Bağlı Personel", "Öndeğerler"), Text("Adres", "Adres", "İletişim"), Text("Ilce", "İlçe", "İletişim"), Text("Il", "İl", "İletişim"),
        Text("Tel1", "Telefon", "İletişim"), Text("CepTel", "Cep Telefonu", "İletişim"), Text("Tckno", "TC Kimlik No", "İletişim"), Text("Not1", "Not", "İletişim"),
        Flag("FormFiltreleriSakla", "Form Filtrelerini Sakla", "Ayarlar")
    ];
}

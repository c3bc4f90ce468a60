/*
 * Validates create and edit payloads for slaughterhouse animal records and computes net weight.
 * Validate throws ArgumentException for malformed requests and CardRuleException, with a status
 * code, for rules the user can correct. An Id of 0 means a new entry and a positive Id means an
 * edit. State turns a veterinary status index into its display name and falls back to the stored
 * name.
 */
using System;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;
/// <summary>
/// Gross and Count also accept JSON strings such as "12.5". General and Offal use -1 for no
/// selection.
/// </summary>
public sealed record SlaughterAnimalWrite(
    string Scope, int Id, string Version, string Barcode, string EarTag, int SpeciesId, int CustomerId,
    string BreederName, string BreederIdentity, string BreederBusiness, [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal Gross,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal Count, bool Fat, bool Recalculate, int General, int Offal,
    bool ConfirmZero = false, DateOnly? EntryDate = null, DateOnly? OfficialEntryDate = null, Guid? CreationRequest = null);

public static class SlaughterAnimalRules
{
    public const string Program = "14-2-1";
    /// <summary>
    /// A fat animal keeps its full gross. Otherwise the rate is a percentage taken off gross, so
    /// gross 200 with rate 5 gives 200 - 2 * 5 = 190. A missing rate throws a 409 only when it is
    /// actually needed.
    /// </summary>
    public static decimal Net(decimal gross, bool fat, decimal? rate) => fat ? gross : rate == null
        ? throw new CardRuleException("Şirketin yağlı/yağsız oranını Mezbaa Genel Parametreler ekranından tanımlayın.", 409)
        : gross - gross / 100 * rate.Value;

    public static void Validate(SlaughterAnimalWrite input)
    {
        // && binds before ||, so a null Scope fails for any Id, while an empty Version fails only
        // for edits.
        if (input.Id < 0 || (input.Id > 0 && string.IsNullOrEmpty(input.Version) || input.Scope == null))
            throw new ArgumentException("Hayvan kayıt kimliği/sürümü geçersiz.");
        if (input.Id == 0)
        {
            if (input.Version != "" || input.CreationRequest is null || input.CreationRequest == Guid.Empty)
                throw new ArgumentException("Yeni hayvan kayıt isteği geçersiz.");
            if (input.EntryDate is null || input.EntryDate.Value.Year < 1753 || (input.OfficialEntryDate is not null && input.OfficialEntryDate.Value.Year < 1753))
                throw new CardRuleException("Giriş ve varsa resmi giriş tarihini kontrol edin.", 400);
            // A first entry carries no weighing or slaughter data: gross is zero, no flags are
            // set, and both vet statuses are -1.
            if (input.Gross != 0 || input.Fat || input.Recalculate || input.General != -1 || input.Offal != -1)
                throw new CardRuleException("İlk giriş kaydında tartım ve kesim alanları gönderilemez.", 400);
        }
        else if (input.EntryDate is not null || input.OfficialEntryDate is not null || input.CreationRequest is not null) throw new ArgumentException("Düzenlemede yeni kayıt alanları gönderilemez.");
        if (string.IsNullOrEmpty(input.Barcode)) throw new CardRuleException("Barkod boş bırakılamaz.", 400);
        if (input.EarTag == null || input.BreederName == null || input.BreederIdentity == null || input.BreederBusiness == null) throw new ArgumentException("Hayvan alanları geçersiz.");
        if (input.BreederIdentity.Length > 11) throw new CardRuleException("Besici TckNo en fazla 11 karakter olabilir.", 400);
        if (input.SpeciesId <= 0 || input.CustomerId < 0) throw new CardRuleException("Hayvan cinsini ve cari hesabı kontrol edin.", 400);
        // Truncate rejects fractions, so 2.5 fails while 3 passes.
        if (input.Count < 1 || input.Count > 100 || decimal.Truncate(input.Count) != input.Count) throw new CardRuleException("K.Adet 1 ile 100 arasında tam sayı olmalıdır.", 400);
        if (input.General < -1 || input.Offal < -1) throw new ArgumentException("Veteriner durum seçimi geçersiz.");
        // A zero or negative weight on an edit returns a 409 that asks for confirmation. Resending
        // with ConfirmZero saves it.
        if (input.Id > 0 && input.Gross <= 0 && !input.ConfirmZero) throw new CardRuleException("Tartım 0 Kg Kayıt Edilsin mi?", 409);
    }
    /// <summary>
    /// An in-range index returns names[selected], and -1 keeps previousName. An out-of-range index
    /// is accepted only when it equals the stored code: with three names, selected 5 and
    /// previousCode 5 keep the old name.
    /// </summary>
    public static string State(string[] names, int selected, object previousCode, object previousName) =>
        selected >= 0 && selected < names.Length ? names[selected] : selected == -1 ? Convert.ToString(previousName) ?? "" :
        previousCode != null && Convert.ToInt32(previousCode) == selected ? Convert.ToString(previousName) ?? ""
        : throw new CardRuleException("Geçerli bir veteriner durumu seçin.", 400);
}

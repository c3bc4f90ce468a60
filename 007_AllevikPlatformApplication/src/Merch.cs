/*
 * Validates and normalises merch planning input using only static helpers with no shared state.
 * Every check throws ArgumentException carrying a user-facing message. QuestionType maps accepted
 * spellings to one canonical code; Questions relies on it to store types and QuestionTypeTitle to
 * pick display titles. NextRoute derives the next numeric route code from the existing ones.
 */
using System.Globalization;

namespace Allevik.Platform.Application;

public sealed record MerchPlanFilter(DateOnly? From = null, DateOnly? To = null, bool All = true, int? Manager = null, int? Merch = null);
public sealed record MerchDelete(string Scope, string Code, string Version);

public static class MerchRules
{
    public static void Filter(MerchPlanFilter input)
    {
        // Dates are only checked when All is false; then both bounds are required, From must not
        // be before year 1753, and To must not precede From.
        if (!input.All && (!input.From.HasValue || !input.To.HasValue || input.From.Value.Year < 1753 || input.To.Value < input.From.Value))
            throw new ArgumentException("Rota tarih aralığını kontrol edin.");
    }
    /// <summary>
    /// Unknown types fall through and are shown as their trimmed text.
    /// </summary>
    public static string QuestionTypeTitle(string type) => QuestionType(type) switch
    {
        "EVET_HAYIR" => "Evet / Hayır",
        "METIN" => "Metin",
        "SAYI" => "Sayı",
        string x => x
    };
    public static string QuestionType(string type)
    {
        // Null becomes an empty string, so the result is never null.
        var t = (type ?? "").Trim();
        if (new[] { "EVET_HAYIR", "EvetHayir", "Evet/Hayır", "Bool" }.Contains(t, StringComparer.OrdinalIgnoreCase)) return "EVET_HAYIR";
        if (new[] { "METIN", "Metin", "Text" }.Contains(t, StringComparer.OrdinalIgnoreCase)) return "METIN";
        if (new[] { "SAYI", "Sayi", "Sayı", "Number" }.Contains(t, StringComparer.OrdinalIgnoreCase)) return "SAYI";
        return t;
    }
    public static MerchQuestion[] Questions(MerchTemplateSave input)
    {
        if (string.IsNullOrWhiteSpace(input.Code) || string.IsNullOrWhiteSpace(input.Name)) throw new ArgumentException("Şablon kodu ve adı giriniz.");
        // Rows with no id, text or detail are silently dropped; OrderBy is stable, so equal Order
        // values keep their input order.
        var questions = (input.Questions ?? []).Where(q => q.Id > 0 || !string.IsNullOrWhiteSpace(q.Text) || !string.IsNullOrWhiteSpace(q.Detail)).OrderBy(q => q.Order).ToArray();
        if (questions.Length == 0) throw new ArgumentException("Şablona en az bir soru ekleyiniz.");
        if (questions.Any(q => string.IsNullOrWhiteSpace(q.Text) || string.IsNullOrWhiteSpace(q.Type))) throw new ArgumentException("Soru metni ve tipi boş olamaz.");
        // Only positive ids must be unique; new questions with Id 0 may repeat.
        if (questions.Where(q => q.Id > 0).GroupBy(q => q.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Soru kimliği yinelenemez.");
        // Orders are renumbered from 1, e.g. orders 5, 2, 9 become 2, 3, 1, and blank details
        // become null.
        return questions.Select((q, i) => q with { Order = i + 1, Text = q.Text.Trim(), Detail = string.IsNullOrWhiteSpace(q.Detail) ? null : q.Detail.Trim(), Type = QuestionType(q.Type) }).ToArray();
    }
    public static void Plan(MerchPlanSave input)
    {
        if (input.MerchId <= 0) throw new ArgumentException("Merch Satış Tems(Plasiyer) seçiniz.");
        if (input.Points == null || input.Points.Length == 0) throw new ArgumentException("Plana en az bir cari veya şube ekleyiniz.");
        if (input.Date.Year < 1753 || !TimeOnly.TryParseExact(input.Time, "HH:mm", out _)) throw new ArgumentException("Plan tarihi veya saati geçersiz.");
        // Points are compared on customer plus trimmed shipping code, so null, empty and blank
        // codes count as the same point.
        if (input.Points.Any(p => p.CustomerId <= 0) || input.Points.GroupBy(p => (p.CustomerId, (p.ShippingCode ?? "").Trim())).Any(g => g.Count() > 1) || input.Points.Where(p => p.Id > 0).GroupBy(p => p.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Plan noktaları geçersiz veya yineleniyor.");
    }
    // Next route number is one above the highest positive numeric code; starts at 1.
    public static string NextRoute(IEnumerable<string> codes)
    {
        // Non-numeric or non-positive codes count as 0, e.g. "3", "A7", "12" give 12 and the
        // result "13".
        var n = codes.Select(c => int.TryParse(c, out var v) && v > 0 ? v : 0).DefaultIfEmpty(0).Max();
        // Stops n + 1 from overflowing.
        if (n == int.MaxValue) throw new ArgumentException("Rut numarası sınırına ulaşıldı.");
        return (n + 1).ToString(CultureInfo.InvariantCulture);
    }
}

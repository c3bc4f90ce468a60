/*
 * Normalises CRM ticket status text under Turkish casing rules and turns uploaded base64
 * attachments into validated byte arrays. Answered overrides Closed, and Status picks the text to
 * show from free text, the closed outcome or a numeric code. Every attachment rule breach throws
 * CardRuleException with code 400. CrmTrackingData holds the tracking entity lists, each starting
 * empty.
 */
using System.Globalization;
using System.IO;

namespace Allevik.Platform.Application
{
    public static class CrmTicketRules
    {
        /// <summary>
        /// Uses tr-TR lowering so the dotted and dotless spellings both match after casing. A null
        /// status becomes empty and yields false.
        /// </summary>
        public static bool Answered(string? status) =>
            (status ?? "").Trim().ToLower(new CultureInfo("tr-TR")).Contains("cevaplandı") ||
            (status ?? "").Trim().ToLower(new CultureInfo("tr-TR")).Contains("cevaplandi");

        /// <summary>
        /// An answered status wins: it returns false even when flag is true. Otherwise either the
        /// flag or a matching closed spelling makes it true.
        /// </summary>
        public static bool Closed(bool flag, string? status)
        {
            if (Answered(status))
                return false;

            string value = (status ?? "").Trim().ToLower(new CultureInfo("tr-TR"));
            return flag || value.Contains("kapandı") || value.Contains("kapandi") || value == "kapalı" || value.Contains("kapali");
        }

        /// <summary>
        /// Non-blank text is returned trimmed. Otherwise closed wins, and only code 0 gives the
        /// first open label.
        /// </summary>
        public static string Status(int code, string? text, bool closed)
        {
            if (!string.IsNullOrWhiteSpace(text))
                return text.Trim();
            if (closed)
                return "Kapalı";
            return code == 0 ? "Açık" : "İşlemde";
        }

        public static List<(string Name, string Type, byte[] Content)> Files(IReadOnlyList<CrmTicketFile>? files)
        {
            // A null list fails with the same count message. An empty list passes and returns an
            // empty result.
            if (files == null || files.Count > 5)
                throw new CardRuleException("En fazla 5 destek eki seçilebilir.", 400);

            // Longest base64 text for 8 MiB: (8388608+2)/3 = 2796203, times 4 = 11184812
            // characters. This rejects oversized input before decoding.
            const int maxBase64 = ((8 * 1024 * 1024 + 2) / 3) * 4;
            var result = new List<(string Name, string Type, byte[] Content)>();
            foreach (var file in files)
            {
                if (file == null || string.IsNullOrWhiteSpace(file.Name))
                    throw new CardRuleException("Ek dosya adı eksik.", 400);
                if (file.Content == null || file.Content.Length > maxBase64)
                    throw new CardRuleException("Her destek eki en fazla 8 MB olabilir.", 400);
                byte[] content;
                try { content = Convert.FromBase64String(file.Content); }
                catch (FormatException) { throw new CardRuleException("Destek eki okunamadı.", 400); }
                // Checked again after decoding because padding lets the text bound pass slightly
                // larger data. Empty files are also refused.
                if (content.Length == 0 || content.Length > 8 * 1024 * 1024)
                    throw new CardRuleException("Her destek eki en fazla 8 MB olabilir.", 400);
                // Path.GetFileName drops any directory part of the supplied name. A blank content
                // type falls back to application/octet-stream.
                result.Add((Path.GetFileName(file.Name), string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType, content));
            }
            return result;
        }
    }

    public sealed class CrmTrackingData : IDisposable
    {
        public List<CrmTrackingSource.Cari> Cariler { get; set; } = new();
        public List<CrmTrackingSource.Plasiyer> Plasiyer { get; set; } = new();
        public List<CrmTrackingSource.ST_TABLO_ZIYARET> ST_TABLO_ZIYARET { get; set; } = new();
        public List<CrmTrackingSource.Siparisler> Siparisler { get; set; } = new();
        public List<CrmTrackingSource.Teklifler> Teklifler { get; set; } = new();
        public List<CrmTrackingSource.CrmMusteriGorusme> CrmMusteriGorusme { get; set; } = new();
        public List<CrmTrackingSource.CrmGorusmeAksiyon> CrmGorusmeAksiyon { get; set; } = new();
        public List<CrmTrackingSource.CrmFirsatlar> CrmFirsatlar { get; set; } = new();
        public List<CrmTrackingSource.MerchZiyaret> MerchZiyaret { get; set; } = new();
        public List<CrmTrackingSource.CariSube> CariSube { get; set; } = new();
        public List<CrmTrackingSource.ST_TABLO_RUT> ST_TABLO_RUT { get; set; } = new();
        public List<CrmTrackingRules.ZiyaretSevkDto> VisitBranchCodes { get; set; } = new();

        /// <summary>
        /// Releases nothing, since the lists hold only managed objects.
        /// </summary>
        public void Dispose() { }
    }
}

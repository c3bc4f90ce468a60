using System.Globalization;
using System.Text;
using System.Text.Json;
using ExcelDataReader;

namespace Allevik.Platform.Server;

/// <summary>
/// Runs an import conversion and answers JSON. "sheet-native" reads the first sheet of a base64
/// XLS/XLSX file and answers {"rows": [[...], ...]}, every cell as invariant text.
/// </summary>
internal static class OrderImportBridge
{
    internal static Task<JsonElement> Run(object request, CancellationToken ct)
    {
        var input = JsonSerializer.SerializeToElement(request);
        if (input.GetProperty("operation").GetString() != "sheet-native") throw new ArgumentException("Aktarım dönüştürme işlemi tanınmıyor.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(input.GetProperty("content").GetString() ?? ""); }
        catch (FormatException) { throw new ArgumentException("Dosya içeriği geçersiz."); }
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var rows = new List<string[]>();
        try
        {
            using var stream = new MemoryStream(bytes);
            using var reader = input.GetProperty("extension").GetString() == ".xls" ? ExcelReaderFactory.CreateBinaryReader(stream) : ExcelReaderFactory.CreateOpenXmlReader(stream);
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Cell(reader.GetValue(i))).ToArray());
            }
        }
        catch (Exception e) when (e is ExcelDataReader.Exceptions.ExcelReaderException or InvalidDataException or NotSupportedException)
        {
            throw new ArgumentException("Excel dosyası okunamadı.");
        }
        return Task.FromResult(JsonSerializer.SerializeToElement(new { rows }));
    }

    /// <summary>A date cell keeps the sheet's own serial number, as the native file stores it.</summary>
    static string Cell(object? value) => value is DateTime date ? date.ToOADate().ToString(CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
}

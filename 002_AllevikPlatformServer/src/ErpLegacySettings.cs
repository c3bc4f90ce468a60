/*
 * Loads selected values from an INI-style settings file and converts passwords through a
 * cryptography type loaded from an external library. Read detects the text encoding, splits the
 * file into sections and key lines, and keeps only the keys the caller asked for. It returns them
 * together with the raw bytes, the lines and the chosen encoding. Crypt works on one value at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record ErpLegacySettingsData(byte[] Bytes, string[] Lines, Encoding Encoding,
    Dictionary<string, string> Values)
{
    /// <summary>
    /// Keys have the form section/key, so Get("Db", "Server") looks up "Db/Server"; a missing key
    /// yields an empty string.
    /// </summary>
    internal string Get(string section, string key) => Values.GetValueOrDefault($"{section}/{key}") ?? "";
}

/// <summary>
/// Reads the ERP desktop settings, a Windows INI file that may contain legacy encrypted passwords.
/// </summary>
internal static class ErpLegacySettings
{
    internal static async Task<ErpLegacySettingsData> Read(string path,
        IEnumerable<string> readKeys, CancellationToken ct)
    {
        if (!File.Exists(path)) throw new CardRuleException("Mevcut ERP settings.cfg dosyası bulunamadı. ERP kurulum yolunu kontrol edin.");
        var bytes = await File.ReadAllBytesAsync(path, ct);
        // Files over 2,000,000 bytes are refused before any decoding.
        if (bytes.Length > 2_000_000) throw new CardRuleException("ERP ayar dosyası boyutu geçersiz.");
        // Register the code page provider so the legacy Turkish Windows code page (1254) is available.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding encoding;
        string text;
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            // Encoding.Unicode is little-endian UTF-16, matching the FF FE byte order mark.
            encoding = Encoding.Unicode;
            text = encoding.GetString(bytes).TrimStart('\uFEFF');
        }
        else try
        {
            // Decodes as strict UTF-8, which throws on invalid bytes, with the byte order mark
            // flag set only when the file starts with EF BB BF. Invalid bytes fall back to code
            // page 1254.
            encoding = new UTF8Encoding(bytes.Take(3).SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF }), true);
            text = encoding.GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            encoding = Encoding.GetEncoding(1254);
            text = encoding.GetString(bytes);
        }
        var requested = new HashSet<string>(readKeys, StringComparer.OrdinalIgnoreCase);
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var section = "";
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // A bracketed line switches the current section; keys before any section are stored
            // under an empty section name, such as "/Key".
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else
            {
                var separator = line.IndexOf('=');
                // Lines with no '=', or with '=' as the first character, are skipped.
                if (separator > 0)
                {
                    var key = $"{section}/{line[..separator].Trim()}";
                    // The stored key uses the caller's spelling of the requested key rather than
                    // the file's, and a repeated key keeps its last value.
                    if (requested.Contains(key))
                        values[requested.First(k => k.Equals(key, StringComparison.OrdinalIgnoreCase))] = line[(separator + 1)..].Trim();
                }
            }
        }
        return new ErpLegacySettingsData(bytes, lines, encoding, values);
    }

    internal static string Crypt(string library, string value, bool encrypt, string label)
    {
        if (value == "") return "";
        try
        {
            // Loads the library by path and creates the engine type through reflection. Encrypt is
            // called with (value, true) and Decrypt with (value, true, false).
            var type = Assembly.LoadFrom(library).GetType("Kutuphanem._CryptoEngine", true)!;
            var engine = Activator.CreateInstance(type, "YOUR_CRYPTO_ENGINE_KEY")!;
            return (string)(encrypt
                ? type.GetMethod("Encrypt", [typeof(string), typeof(bool)])!.Invoke(engine, [value, true])!
                : type.GetMethod("Decrypt", [typeof(string), typeof(bool), typeof(bool)])!.Invoke(engine, [value, true, false])!);
        }
        catch (Exception ex) when (ex is IOException or TypeLoadException or TargetInvocationException or BadImageFormatException or MissingMethodException)
        {
            // Only the listed load and invocation failures become this message; other exceptions
            // propagate unchanged. A missing library arrives as IOException, since
            // FileNotFoundException derives from it.
            throw new CardRuleException($"Mevcut ERP {label} bağlantı tanımı çözümlenemedi. ERP kitaplığını ve bağlantı ayarını kontrol edin.");
        }
    }
}

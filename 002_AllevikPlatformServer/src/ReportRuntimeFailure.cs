/*
 * Turns a failed runtime reply into a CardRuleException with status 409 whose message ends with a
 * generated support reference. A ReportRuntimeFailure record with that reference, the stage and a
 * diagnostic is stored in the exception's Data under a fixed key. From reads it back later. The
 * stage is limited to a known list, and the diagnostic to a short identifier-like token.
 */
using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record ReportRuntimeFailure(string Reference,string Stage,string ErrorType)
{
    private const string Key="Allevik.ReportRuntimeFailure";

    /// <summary>
    /// Returns null for a null exception, for a missing key, or when the stored value is another
    /// type.
    /// </summary>
    internal static ReportRuntimeFailure? From(Exception? error)=>error?.Data[Key] as ReportRuntimeFailure;

    internal static CardRuleException Create(JsonElement result,bool normalizing)
    {
        // A missing property or a non-string value both yield an empty string.
        static string Text(JsonElement value,string name)=>
            value.TryGetProperty(name,out var item)&&item.ValueKind==JsonValueKind.String?item.GetString()??"":"";
        var stage=Text(result,"stage");
        // Any stage outside the list, including an empty one, is recorded as "runtime".
        stage=stage is "input" or "layout-convert" or "template" or "layout-load" or "snapshot-bind" or "export" or "output" or "self-test"?stage:"runtime";
        var diagnostic=Text(result,"diagnostic");
        // The diagnostic is kept only if it has 1 to 128 characters, all ASCII letters, digits or
        // underscores; anything else becomes "Unknown".
        if(diagnostic.Length is 0 or>128||diagnostic.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_'))diagnostic="Unknown";
        // The first 12 hex digits of a new GUID, uppercased, give a reference like
        // "RPT-3F2A9C0B1D4E".
        var reference="RPT-"+Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        var message=stage switch
        {
            "input" => "Rapor isteği işlenemedi.",
            "layout-convert" or "layout-load" => "Seçili dizayn rapor motorunda açılamadı.",
            "template" => "Standart rapor dizaynı hazırlanamadı.",
            "snapshot-bind" => "Rapor verisi dizayna bağlanamadı.",
            "output" => "Raporun çıktı dosyası tamamlanamadı.",
            _ => "Rapor çıktısı oluşturulamadı."
        };
        var runtimeMessage=Text(result,"error");
        // Only conversion calls pass on the runtime's text, and only when it has 1 to 499
        // characters and differs from the runtime's generic failure sentence.
        if(normalizing && runtimeMessage.Length is > 0 and < 500 && runtimeMessage!="ERP rapor çıktısı oluşturulamadı.")
            message=runtimeMessage;
        var error=new CardRuleException(message+" Destek kodu: "+reference,409);
        error.Data[Key]=new ReportRuntimeFailure(reference,stage,diagnostic);
        return error;
    }
}

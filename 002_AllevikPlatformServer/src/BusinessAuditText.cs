namespace Allevik.Platform.Server;

/// <summary>
/// The words of the business log: fields and record names as ErpBusinessLog writes them, the
/// operation of a Log row, and a customer movement command's action.
/// </summary>
internal static class BusinessAuditText
{
    internal static string Fields(params (string Label, object? Value)[] fields) => ErpBusinessLog.Fields(fields);

    internal static string RecordName(object? code, object? name) => ErpBusinessLog.RecordName(code, name);

    /// <summary>The Ekleme/Silme/Degistirme flags of a Log row as one word (UserTrackingRules.LogAction).</summary>
    internal static string Operation(bool added, bool removed, bool changed) =>
        Allevik.Platform.Application.UserTrackingRules.LogAction(added, changed, removed);

    internal static string MovementAction(string action) => action switch
    {
        "control" => "Kontrol edildi",
        "control-undo" => "Kontrol geri alındı",
        "approve" => "Onaylandı",
        "approve-undo" => "Onay geri alındı",
        "report-currency" => "Raporlama dövizi değiştirildi",
        "exchange-convert" => "Kur farkına dönüştürüldü",
        "installments" => "Taksitlendirildi",
        "installments-cancel" => "Taksitlendirme iptal edildi",
        _ => action
    };
}

namespace Allevik.Platform.Application;

/// <summary>
/// Product tree work order states (Durumu): 0 waiting, 1 in production, 2 completed, 3 paused,
/// 4 cancelled.
/// </summary>
public static class TreeWorkOrderRules
{
    public static string Status(int state) => state switch
    {
        0 => "Bekliyor",
        1 => "Üretimde",
        2 => "Tamamlandı",
        3 => "Durduruldu",
        4 => "İptal",
        _ => ""
    };

    /// <summary>
    /// List filters: 0 open orders (waiting, in production, paused), 1 closed ones (completed,
    /// cancelled), 2 all. Any other filter is an ArgumentException.
    /// </summary>
    public static bool Matches(int state, int filter) => filter switch
    {
        0 => state is 0 or 1 or 3,
        1 => state is 2 or 4,
        2 => true,
        _ => throw new ArgumentException("İş emri durum filtresi geçersiz.")
    };

    /// <summary>
    /// Start needs a waiting or paused order, pause a running one; every other command needs an
    /// order that is neither completed nor cancelled. A refused command is a 409.
    /// </summary>
    public static void DemandState(int state, string command)
    {
        bool allowed = command switch
        {
            "start" => state is 0 or 3,
            "pause" => state == 1,
            "delete" or "approve" or "unapprove" or "cancel" or "mark-complete" or "complete" or "operation-entry" => state is 0 or 1 or 3,
            _ => throw new ArgumentException("İş emri komutu geçersiz.")
        };
        if (!allowed) throw new CardRuleException("İş emri durumu (" + Status(state) + ") bu işleme izin vermiyor.", 409);
    }

    /// <summary>
    /// Minutes worked so far plus the span since the last start; without a start, or with a start
    /// after now, nothing is added.
    /// </summary>
    public static decimal Elapsed(decimal total, DateTime? started, DateTime now) =>
        total + (started is { } s && now > s ? (decimal)(now - s).TotalMinutes : 0m);

    /// <summary>
    /// Percent of the operation quantity done, rounded to 2 places; 0 when there is nothing to do.
    /// </summary>
    public static decimal Completion(decimal total, decimal done) => total <= 0 ? 0 : Math.Round(done / total * 100m, 2);
}

namespace Allevik.Platform.Application;

/// <summary>
/// States of a subcontract (fason) tracking record: 0 new, 1 planned (account and date set),
/// 2 sent to the subcontractor, 3 partly returned, 4 completed, 5 cancelled. Quantities are in the
/// primary unit.
/// </summary>
public static class SubcontractProductionRules
{
    private static readonly string[] States = ["Yeni", "Planlandı", "Fasonda", "Kısmi Geldi", "Tamamlandı", "İptal"];

    /// <summary>
    /// An unknown state code throws ArgumentException.
    /// </summary>
    public static string State(int state) => state is >= 0 and < 6 ? States[state] : throw new ArgumentException("Geçersiz fason durumu.");

    /// <summary>
    /// Dispatches and returns are recorded only on planned, sent or partly returned records.
    /// </summary>
    public static void MovementAllowed(int state)
    {
        if (state is not (1 or 2 or 3)) throw new CardRuleException("Hareket için fason kaydı planlanmış ve açık olmalıdır.", 409);
    }

    /// <summary>
    /// What is left to send of the planned quantity; never below zero. Returns do not free
    /// quantity for sending again.
    /// </summary>
    public static decimal DispatchRemaining(decimal planned, decimal sent, decimal returned) => Math.Max(0m, planned - sent);

    /// <summary>
    /// What is still out at the subcontractor: sent less returned and waste.
    /// </summary>
    public static decimal ReturnRemaining(decimal sent, decimal returned, decimal waste) => sent - returned - waste;

    /// <summary>
    /// A return must be positive and may not bring more back than was sent.
    /// </summary>
    public static void ValidateReturn(decimal sent, decimal returned, decimal quantity)
    {
        if (quantity <= 0 || returned + quantity > sent) throw new ArgumentException("Gelen miktar sevk edilen miktarı aşamaz.");
    }

    /// <summary>
    /// The state once a movement is deleted: with nothing sent the record is planned when it has
    /// an account, otherwise new; then completed when nothing is out, partly returned when some
    /// came back, else sent.
    /// </summary>
    public static int AfterDelete(int customerId, decimal sent, decimal returned, decimal waste) =>
        sent <= 0 ? (customerId > 0 ? 1 : 0) : ReturnRemaining(sent, returned, waste) <= 0 ? 4 : returned > 0 ? 3 : 2;

    /// <summary>
    /// The state a command leads to. Completing needs movements; unplanning only a planned record
    /// without movements; cancelling a record without movements; restoring a cancelled one makes it
    /// new; manual sets the given state.
    /// </summary>
    public static int Command(string action, int state, int movements, int manual) => action switch
    {
        "complete" when movements > 0 && state != 5 => 4,
        "unplan" when state == 1 && movements == 0 => 0,
        "cancel" when movements == 0 && state != 4 => 5,
        "restore" when state == 5 => 0,
        "manual" when manual is >= 0 and < 6 => manual,
        "complete" or "unplan" or "cancel" or "restore" or "manual" => throw new CardRuleException("Fason kaydının durumu bu işleme uygun değil.", 409),
        _ => throw new ArgumentException("Desteklenmeyen fason işlemi.")
    };
}

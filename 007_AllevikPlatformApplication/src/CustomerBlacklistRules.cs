/*
 * Decides blacklisting for customers: the policy record holds the switches and day limits, Reason
 * judges one cheque or note, and OverdueDebt judges open account debt, both through the shared
 * Overdue day test, while the Blocked predicates say which document type codes a blacklisted
 * customer is stopped from using.
 */
namespace Allevik.Platform.Application;

public sealed record CustomerBlacklistPolicy(bool Cheques = false, bool Notes = false, bool OpenDebt = false, int ChequeDays = 15, int NoteDays = 15, int DebtDays = 90, int GraceDays = 10)
{
  /// <summary>
  /// The policy has effect only when at least one of the three checks is switched on.
  /// </summary>
  public bool Enabled => Cheques || Notes || OpenDebt;
  public void Validate()
  {
    if (ChequeDays < 0 || NoteDays < 0 || DebtDays < 0 || GraceDays < 0) throw new ArgumentException("Kara liste gün sınırları negatif olamaz.");
  }
}

public sealed record BlacklistInstrument(bool Note, int Status, DateTime? Due, decimal Amount, decimal Collected);

public static class CustomerBlacklistRules
{
  public static bool InvoiceBlocked(int type) => InvoiceDocumentTypes.Sales(type);
  public static bool DispatchBlocked(int type) => type is 16 or 17 or 18 or 19;
  public static bool MaterialVoucherBlocked(int type) => type is 17 or 19 || MaterialVoucherRules.Mode(type).Direction < 0;
  public static bool CustomerVoucherBlocked(int type) => type is 10 or 11;
  public static bool BankVoucherBlocked(int type) => type is 3 or 4 or 52;

  public static string? Reason(CustomerBlacklistPolicy p, BlacklistInstrument i, DateTime today)
  {
    // An instrument of a kind the policy does not check, or with nothing left to collect (Amount
    // 100, Collected 100), yields no reason.
    if (!(i.Note ? p.Notes : p.Cheques) || i.Amount - i.Collected <= 0) return null;
    var name = i.Note ? "Senet" : "Çek";
    if (i.Status == 4) return name + ": karşılığı yok";
    if (i.Status == 5) return name + ": tahsil edilemiyor";
    if (i.Note && i.Status == 7) return "Senet: protesto edildi";
    if (i.Status is 8 or 9 or 10) return null;
    var days = i.Note ? p.NoteDays : p.ChequeDays;
    return Overdue(i.Due, days, today) ? name + ": " + days + " gün sınırına ulaşan ödenmemiş vade" : null;
  }

  public static bool OverdueDebt(CustomerBlacklistPolicy p, DateTime? due, decimal debit, decimal open, DateTime today) => p.OpenDebt && debit > 0 && open > 0 && Overdue(due, p.DebtDays, today);
  /// <summary>
  /// Needs at least one whole calendar day past due and at least the limit: with a limit of 15, 15
  /// days past counts and 14 does not, and a limit of 0 still needs one day.
  /// </summary>
  public static bool Overdue(DateTime? due, int days, DateTime today) => due.HasValue && (today.Date - due.Value.Date).TotalDays > 0 && (today.Date - due.Value.Date).TotalDays >= days;
  public static bool GraceActive(DateTime? until, DateTime now) => until.HasValue && until.Value > now;
}

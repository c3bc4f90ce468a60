/*
 * Decides whether a membership term admits entry on a given day, and maps membership packages to
 * numeric ERP codes.
 */
namespace Allevik.Platform.Application;

public sealed record MembershipTerm(
    bool Active,
    DateOnly StartsOn,
    DateOnly EndsOn,
    bool PaymentOverdue);

public sealed record MembershipAdmission(
    bool Allowed,
    MembershipAdmissionFailure Failure,
    bool PaymentPageRequired);

public static class MembershipAdmissions
{
    /// <summary>
    /// Checks run in order and the first failure wins, so a term that is both inactive and overdue
    /// reports Inactive. The start and end days themselves are admitted. Only overdue and expired
    /// results ask for the payment page.
    /// </summary>
    public static MembershipAdmission Evaluate(MembershipTerm term, DateOnly today)
    {
        if (term.EndsOn < term.StartsOn)
            throw new ArgumentException("Üyelik bitiş tarihi başlangıç tarihinden önce olamaz.");
        if (!term.Active)
            return new MembershipAdmission(false, MembershipAdmissionFailure.Inactive, false);
        if (term.PaymentOverdue)
            return new MembershipAdmission(false, MembershipAdmissionFailure.PaymentOverdue, true);
        if (today < term.StartsOn)
            return new MembershipAdmission(false, MembershipAdmissionFailure.NotStarted, false);
        if (today > term.EndsOn)
            return new MembershipAdmission(false, MembershipAdmissionFailure.Expired, true);
        return new MembershipAdmission(true, MembershipAdmissionFailure.None, false);
    }

    /// <summary>
    /// Any value outside the three named packages throws.
    /// </summary>
    public static int ErpPackage(MembershipPackage package) => package switch
    {
        MembershipPackage.Basic => 0,
        MembershipPackage.Standart => 1,
        MembershipPackage.Profesyonel => 2,
        _ => throw new ArgumentOutOfRangeException(nameof(package))
    };
}

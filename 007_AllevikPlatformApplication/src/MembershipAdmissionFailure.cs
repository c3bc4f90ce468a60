namespace Allevik.Platform.Application;

/// <summary>
/// Why a membership is not admitted; None when it is.
/// </summary>
public enum MembershipAdmissionFailure
{
    None,
    Inactive,
    PaymentOverdue,
    NotStarted,
    Expired
}

/// <summary>
/// The membership packages, in the order of the ERP's package numbers.
/// </summary>
public enum MembershipPackage
{
    Basic,
    Standart,
    Profesyonel
}

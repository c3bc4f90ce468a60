namespace Allevik.Platform.Server;

/// <summary>
/// A membership account (dbo.WebMembershipAccount) with its company's membership terms: whether
/// the company is active, its package, its period and whether a payment is overdue.
/// </summary>
internal sealed record MembershipAccount(int Id, int CompanyId, string Email, string Name, string? Phone, string PasswordHash,
    bool EmailVerified, bool PhoneVerified, bool Owner, bool Active, int? ErpUserId, Guid Stamp, bool CompanyActive, int Package,
    DateOnly? StartsOn, DateOnly? EndsOn, bool PaymentOverdue);

namespace Allevik.Platform.Server;

/// <summary>
/// The working date of the user and company in Scope; Enabled is false when the current
/// Turkish time is used.
/// </summary>
internal sealed record ErpWorkingDateSnapshot(string Scope, bool Enabled, DateTime Date);

/// <summary>
/// POST /api/working-date.
/// </summary>
internal sealed record ErpWorkingDateSave(string Scope, bool Enabled, DateTime Date);

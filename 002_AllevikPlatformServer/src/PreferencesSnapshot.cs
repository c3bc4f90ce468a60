using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The user's preferences in the active company: whether the store can be written, the
/// user:company scope and revision a save must send back, the values, and why it is unavailable.
/// </summary>
internal sealed record PreferencesSnapshot(bool Available, string? Scope, long Revision, ErpPreferences Values, string? Reason);

/// <summary>A save: the values with the revision and scope they were read under.</summary>
internal sealed record PreferencesSave(ErpPreferences Values, long Revision, string Scope);

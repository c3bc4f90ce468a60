using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>A program of navigation.xml that rights are given on.</summary>
internal sealed record UserProgram(string Code, string Name);

/// <summary>
/// A user card: its field values by catalog key, its relations ("departments": division ID to
/// right), an optional new password and image, and optionally its own program rights.
/// </summary>
internal sealed record UserSave(int Id, string Scope, string? Version, Dictionary<string, JsonElement> Values, Dictionary<string, Dictionary<string, bool?>> Relations,
    string? Password = null, bool ImageChanged = false, string? Image = null, List<MembershipProgramGrant>? Programs = null);

internal sealed record UserDelete(int Id, string Scope, string? Version);

/// <summary>Copies the source user's program rights onto the target user.</summary>
internal sealed record UserPermissionPaste(int SourceId, int TargetId, string Scope, string? SourceVersion, string? TargetVersion);

/// <summary>A KPI widget's state on the home page.</summary>
internal sealed record UserKpiWidget(string Key, bool Active, int Order);

internal sealed record UserKpiSave(int Id, string Scope, string? Version, UserKpiWidget[] Widgets, bool HideAssistant = false, int Columns = 0);

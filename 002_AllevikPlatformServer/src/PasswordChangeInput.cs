namespace Allevik.Platform.Server;

/// <summary>The signed-in member's current password and the new one.</summary>
internal sealed record PasswordChangeInput(string OldPassword, string? NewPassword);

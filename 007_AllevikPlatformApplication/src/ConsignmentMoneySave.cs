namespace Allevik.Platform.Application;

/// <summary>
/// Saves one consignment money movement (a bank movement held in trust, EmaneteAlindi) opened
/// with its version. Received false releases it from trust.
/// </summary>
public sealed record ConsignmentMoneySave(string Scope, int Id, string Version, bool Received, string? Note = null);

/// <summary>
/// A command over the listed money movements: "approve" or "unapprove".
/// </summary>
public sealed record ConsignmentCommand(string Scope, string Command, int[] Ids);

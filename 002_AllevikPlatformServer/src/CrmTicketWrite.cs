using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A new support ticket as the client sends it; Files carries its attachments.
/// </summary>
internal sealed record CrmTicketWrite(string Scope, string Subject, string? Text, string Email, List<CrmTicketFile> Files);

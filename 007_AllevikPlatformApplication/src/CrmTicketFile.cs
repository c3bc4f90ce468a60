namespace Allevik.Platform.Application;

/// <summary>
/// A support ticket attachment: file name, content type and the content as Base64.
/// </summary>
public sealed record CrmTicketFile(string Name, string ContentType, string Content);

namespace Allevik.Platform.Application
{
    /// <summary>
    /// One attachment of a support ticket: file name, content type and the content as Base64.
    /// </summary>
    public sealed record CrmTicketFile(string Name, string ContentType, string Content);
}

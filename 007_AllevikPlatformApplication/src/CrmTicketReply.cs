/*
 * Immutable reply payload carrying scope, id, version, text and attached files.
 */
namespace Allevik.Platform.Application
{
    public sealed record CrmTicketReply(string Scope, int Id, string Version, string Text, List<CrmTicketFile> Files);
}

/*
 * Immutable record holding only a Ticket string, and its equality compares that string.
 */
using System.Text.Json;

namespace Allevik.Platform.Server
{
    internal sealed record DalberaExecute(string Ticket);
}

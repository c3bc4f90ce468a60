/*
 * Immutable options record whose two flags default to true when a constructor call omits them.
 */
using System.Text.Json;

namespace Allevik.Platform.Server
{
    internal sealed record DalberaOptions(string Department, bool DefaultPos = true, bool DefaultCash = true);
}

/*
 * Bundles a document, its options, state, scope and a long Expiry, while AuthorityVersion and
 * Nonce may be omitted.
 */
using System.Text.Json;

namespace Allevik.Platform.Server
{
    internal sealed record DalberaSnapshot(Application.DalberaDocument Document, DalberaOptions Options, string State, string Scope, long Expiry, string AuthorityVersion = "", string Nonce = "");
}

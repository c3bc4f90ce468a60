/*
 * Keeps an import's scope, input, plan and nonce with an expiry time.
 */
using System;

namespace Allevik.Platform.Server;

internal sealed record PdmImportTicket(
    string Scope,
    string Input,
    string Plan,
    string Nonce,
    DateTime Expires);

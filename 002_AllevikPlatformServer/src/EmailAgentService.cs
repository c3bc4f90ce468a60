/*
 * Declares records for an email agent change (scope, version, enabled flag) and an email run
 * request with scope, id, version and optional index.
 */
using Microsoft.Data.SqlClient;
using AppSimpleMailMessage = Allevik.Platform.Application.SimpleMailMessage;
using AppSimpleMailbox = Allevik.Platform.Application.SimpleMailbox;

namespace Allevik.Platform.Server;

internal sealed record EmailAgentChange(
    string Scope,
    string Version,
    bool Enabled
);

internal sealed record EmailRunRequest(
    string Scope,
    int Id,
    string Version,
    int IndexId = 0,
    string IndexVersion = null!
);

/*
 * Carries the parameters of a tree cost request.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed record TreeCostRequest(string Scope, string Version, int Method, bool Save = false);

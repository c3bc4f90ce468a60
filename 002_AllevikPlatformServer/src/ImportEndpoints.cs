/*
 * Records for an import flow: a command carries the scope, file, mode, options, selected ids and
 * optional versions, a confirmation flag and number edits, while both ticket records pair a scope
 * with an expiry time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record EtiEsgoCommand(
    string Scope, OrderImportFile File, int Mode, EtiEsgoOptions Options, int[] Selected,
    string ReadVersion = "", string Version = "", bool Confirmed = false,
    EtiEsgoNumberEdit[]? Edits = null);
internal sealed record EtiEsgoNumberEdit(int Id, string Number);
internal sealed record EtiEsgoReadTicket(
    string Scope, string Source, DateTime Clock, DateTime Expires);
internal sealed record EtiEsgoTicket(
    string Scope, string Input, string Plan, string Nonce, DateTime Expires);

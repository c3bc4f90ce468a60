/*
 * Holds one chat's state, cached per session and scope: the model history, the display transcript
 * and its archives, per-tool context, and the last customer, table, trade query and permissions
 * that follow-up shortcuts reuse.
 */
using System.Net.Http;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

// Tanımlı küçük yapısal girdi: tüm parametreler giriş DTO'sundadır.
internal sealed record AllevikAiInput(string Message, string? Scope, bool NewConversation = false);

internal sealed class AllevikAiConversation
{
    /// <summary>
    /// Chat tries this gate without waiting and answers 409 when it is held, while History waits
    /// for it.
    /// </summary>
    internal readonly SemaphoreSlim Gate = new(1, 1);
    internal readonly List<(string Role, string Content)> Messages = [];
    internal readonly Dictionary<string, string> ToolContext = new();
    internal string? LastCustomerCode;
    internal bool LastWasMovementReport;
    internal JsonObject? LastPreparedData;
    internal JsonObject? LastTradeQuery;
    internal string[] LastDataPermissions = [];
    internal readonly List<(string Role, string Content)> DisplayMessages = [];
    internal readonly List<(string Day, (string Role, string Content)[] Messages)> Archives = [];
}

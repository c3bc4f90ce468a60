/*
 * Immutable records that carry VisionPlus import data. The two request records each hold a ticket
 * string. The snapshot bundles a document and options with a state string, authority, connection
 * version, number, nonce and expiry. The plan wraps a loaded state with the new customer and
 * materials, an imported record graph, errors and warnings, and derives a version from them.
 */
using System.Security.Cryptography;
using Allevik.Platform.Application;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Allevik.Platform.Server;

internal sealed record VisionPlusExecute(string Ticket);
internal sealed record VisionPlusEdit(string Ticket, string Number);
internal sealed record VisionPlusSnapshot(
    VisionPlusDocument Document,
    VisionPlusOptions Options,
    string State,
    string Authority,
    string ConnectionVersion,
    string Number,
    string Nonce,
    long Expires);
/// <summary>
/// Materials maps string keys to field dictionaries, while Existing is an unkeyed list of records.
/// </summary>
internal sealed record VisionPlusState(
    Dictionary<string, object?> ListedCustomer,
    Dictionary<string, object?> Customer,
    Dictionary<string, object?> Branch,
    Dictionary<string, object?> Sales,
    Dictionary<string, object?> Warehouse,
    Dictionary<string, object?> Payment,
    Dictionary<string, object?> Template,
    Dictionary<string, Dictionary<string, object?>> Materials,
    List<Dictionary<string, object?>> Existing);
internal sealed record VisionPlusPlan(
    VisionPlusState State,
    Dictionary<string, object?> NewCustomer,
    Dictionary<string, Dictionary<string, object?>> NewMaterials,
    ImportedRecordGraph Graph,
    string Number,
    string[] Errors,
    string[] Warnings)
{
    /// <summary>
    /// Graph and Warnings are left out of the hashed object, so two plans that differ only in those
    /// give the same Version.
    /// </summary>
    internal string Version => IntegrationRecordValues.Hash(new
    {
        State,
        NewCustomer,
        NewMaterials,
        Number,
        Errors
    });
}

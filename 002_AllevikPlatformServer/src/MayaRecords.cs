/*
 * Declares three immutable data records for the Maya connection feature: MayaParameterSave carries
 * the fields of a saved connection definition, MayaExecute carries a ticket with confirmation
 * flags, and MayaSnapshot bundles a MayaDocument and MayaOptions with state, scope, expiry and
 * nonce values. Each record sets its init-only properties from a constructor, and apart from one
 * ToString override they hold no logic.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Allevik.Platform.Application;
using ExcelDataReader;
using Allevik.Platform.Server;

namespace Allevik.Platform.Server;

internal sealed record MayaParameterSave
{
    public string Version { get; init; }
    public string Address { get; init; }
    public string Project { get; init; }
    public string Prefix { get; init; }
    public string Depot { get; init; }
    public string HttpUser { get; init; }
    public string? ApiKey { get; init; }
    public bool ClearKey { get; init; }
    public string? HttpPassword { get; init; }
    public bool ClearPassword { get; init; }
    public int CopyLegacyId { get; init; }

    /// <summary>
    /// Only the first six arguments are required; ApiKey and HttpPassword default to null, both
    /// clear flags to false and CopyLegacyId to 0.
    /// </summary>
    public MayaParameterSave(
        string Version,
        string Address,
        string Project,
        string Prefix,
        string Depot,
        string HttpUser,
        string? ApiKey = null,
        bool ClearKey = false,
        string? HttpPassword = null,
        bool ClearPassword = false,
        int CopyLegacyId = 0)
    {
        this.Version = Version;
        this.Address = Address;
        this.Project = Project;
        this.Prefix = Prefix;
        this.Depot = Depot;
        this.HttpUser = HttpUser;
        this.ApiKey = ApiKey;
        this.ClearKey = ClearKey;
        this.HttpPassword = HttpPassword;
        this.ClearPassword = ClearPassword;
        this.CopyLegacyId = CopyLegacyId;
    }

    /// <summary>
    /// Replaces the record's default listing of every property, so printing or logging an instance
    /// shows only this fixed label and not the ApiKey or HttpPassword values.
    /// </summary>
    public override string ToString() => "Maya bağlantı tanımı";
}

internal sealed record MayaExecute
{
    public string Ticket { get; init; }
    public bool Confirmed { get; init; }
    public bool? DefaultPos { get; init; }

    /// <summary>
    /// DefaultPos is a nullable bool, so callers can leave it unset (null) as distinct from an
    /// explicit false; Confirmed defaults to false.
    /// </summary>
    public MayaExecute(string Ticket, bool Confirmed = false, bool? DefaultPos = null)
    {
        this.Ticket = Ticket;
        this.Confirmed = Confirmed;
        this.DefaultPos = DefaultPos;
    }
}

internal sealed record MayaSnapshot
{
    public Allevik.Platform.Application.MayaDocument Document { get; init; }
    public MayaOptions Options { get; init; }
    public string State { get; init; }
    public string Scope { get; init; }
    /// <summary>
    /// Expiry is stored as a long exactly as passed in; the record does not check it.
    /// </summary>
    public long Expiry { get; init; }
    public string Nonce { get; init; }

    public MayaSnapshot(
        Allevik.Platform.Application.MayaDocument Document,
        MayaOptions Options,
        string State,
        string Scope,
        long Expiry,
        string Nonce)
    {
        this.Document = Document;
        this.Options = Options;
        this.State = State;
        this.Scope = Scope;
        this.Expiry = Expiry;
        this.Nonce = Nonce;
    }
}

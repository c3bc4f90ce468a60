/*
 * Immutable records carry the raw, nullable fields of the membership registration, login and
 * code-confirmation requests into the server, where MembershipStore validates them. Each record
 * overrides ToString with a fixed text, so logging or interpolating a record never prints its
 * email, password or code.
 */
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;

internal sealed record MembershipRegistration(
    string? Email,string? Password,string? Name,string? Phone,
    string? Title,string? TaxOffice,string? TaxNumber,string? Address)
{public override string ToString()=>"Web App membership registration (private fields hidden)";}

/// <summary>
/// Channel falls back to "email" when the caller leaves it out.
/// </summary>
internal sealed record MembershipLogin(string? Email,string? Password,string Channel="email")
{public override string ToString()=>"Web App membership login (private fields hidden)";}

internal sealed record MembershipCode(Guid ChallengeId,string Code)
{public override string ToString()=>"Web App membership code (hidden)";}

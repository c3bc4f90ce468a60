/*
 * Declares immutable records that bundle the inputs of several operations. The authority record
 * wraps a bank context together with version, visibility and department values, and the other
 * records carry date ranges, modes, row arrays, id selections or import text and file.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record DalberaAuthority( BankContext Context, string UserVersion, string CompanyVersion, bool AllowHidden, string Department )
{
  /// <summary>
  /// Each property reads from Context whenever it is accessed, so it always reflects the wrapped
  /// BankContext.
  /// </summary>
  internal string Company => Context.Company;
  internal int CompanyId => Context.CompanyId;
  internal int UserId => Context.UserId;
  internal CustomerAccess Access => Context.Access;
}

internal sealed record DalberaList( int Mode, DateTime Start, DateTime End, DalberaOptions Options );

/// <summary>
/// Text defaults to an empty string and File to null, so a caller can supply either one alone.
/// </summary>
internal sealed record ElektraReadCommand( string Text = "", OrderImportFile? File = null );

internal sealed record ElektraRowsCommand( ElektraRow[] Rows );

/// <summary>
/// Unassigned is optional and defaults to false.
/// </summary>
internal sealed record EvrimSelection( int[] Ids, bool Unassigned = false );

/// <summary>
/// Only Scope and the date range are required. When omitted, InvoiceType is "sale_invoice" and
/// CreateCustomers is true.
/// </summary>
internal sealed record KolayBiListCommand(
                string Scope,
                DateTime Start,
                DateTime End,
                string InvoiceType = "sale_invoice",
                bool CreateCustomers = true );

internal sealed record KoskaCommand( DateTime Start, DateTime End, string Category, string Scope );

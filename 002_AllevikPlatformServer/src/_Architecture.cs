/*
 * Declares two immutable records for a KolayBi import. The first is a command carrying a scope, a
 * source, a version and a confirmation flag. The second is a plan that groups an invoice with
 * optional looked-up records, a materials array, a currency code, a rate, error text and a stamp.
 */
using System;
using System.Buffers;
using System.Dynamic;
using System.Resources;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Mail;
using System.Xml.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using System.Buffers.Text;
using System.Formats.Asn1;
using System.Net.Mime;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Transactions;
using System.Security.Principal;
using System.Net.Security;
using System.Data.Common;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server
{
    /// <summary>
    /// Version defaults to empty and Confirmed to false, so callers can omit both; as a record, two
    /// commands with equal values compare equal.
    /// </summary>
    internal sealed record KolayBiImportCommand(string Scope, string Source, string Version = "", bool Confirmed = false);

    /// <summary>
    /// Existing, Customer and Warehouse may be null while Materials is not nullable; record
    /// equality compares the dictionaries and the array by reference, not by content.
    /// </summary>
    internal sealed record KolayBiPlan(
        KolayBiInvoice Invoice,
        Dictionary<string, object>? Existing,
        Dictionary<string, object>? Customer,
        Dictionary<string, object>? Warehouse,
        Dictionary<string, object>[] Materials,
        int Currency,
        decimal Rate,
        string Error,
        string Stamp);

}

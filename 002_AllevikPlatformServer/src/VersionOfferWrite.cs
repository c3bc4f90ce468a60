/*
 * Declares an immutable record carrying three optional nullable strings: Scope, End and Client.
 */
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
using ExcelDataReader;
using ImageMagick;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Allevik.Platform.Server;

internal sealed record VersionOfferWrite(string? Scope, string? End, string? Client);

/*
 * Declares the immutable VisionPlusQuery record: a scope, a mode, a start and end date range, and
 * options that default to null.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System;
using System.Net.Http;
using System.Security.Cryptography;

namespace Allevik.Platform.Server;

internal sealed record VisionPlusQuery(string Scope, int Mode, DateTime Start, DateTime End, VisionPlusOptions? Options = null);

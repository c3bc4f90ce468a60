/*
 * Declares a reference record holding an id and version, defaulting to non-archive, "stock"
 * target.
 */
using System;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Buffers.Binary;
using Newtonsoft.Json.Linq;

namespace Allevik.Platform.Application;

public sealed record IncomingInvoiceReference(int Id, string Version, bool Archive = false, string Target = "stock");

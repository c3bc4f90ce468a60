/*
 * Declares two immutable records: the inputs of a Pelbetra read (mode, import file, options,
 * optional customer ticket) and a scope paired with its customer rows.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;

namespace Allevik.Platform.Server;

internal sealed record PelbetraRead(
    int Mode,
    OrderImportFile File,
    PelbetraOptions Options,
    string? CustomerTicket = null);

internal sealed record PelbetraAuxiliary(string Scope, PelbetraCariSatir[] Customers);

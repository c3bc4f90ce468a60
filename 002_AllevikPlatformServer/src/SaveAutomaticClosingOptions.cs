/*
 * Holds automatic special closing options together with a version string.
 */
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record SaveAutomaticClosingOptions(AutomaticSpecialClosingOptions Options, string Version);

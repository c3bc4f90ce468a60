/*
 * Holds one company mail save request: company id, version and named boolean options.
 */
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
internal sealed record CompanyMailSave(int CompanyId,string Version,Dictionary<string,bool>Options);

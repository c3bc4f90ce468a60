/*
 * Carries an EtiEsgoDocument together with string-keyed value dictionaries, a salesperson id and
 * int-keyed material rows as one positional record with an optional Error string.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server
{
    /// <summary>
    /// Record equality compares these dictionaries by reference, not contents, and init-only
    /// properties still leave each dictionary itself mutable.
    /// </summary>
    internal sealed record EtiEsgoState(
        EtiEsgoDocument Source,
        Dictionary<string, object?> Customer,
        Dictionary<string, object?> Project,
        Dictionary<string, object?> Sales,
        Dictionary<string, object?> Warehouse,
        Dictionary<string, object?> Payment,
        Dictionary<string, object?> Existing,
        int SalespersonId,
        Dictionary<int, Dictionary<string, object?>> Materials,
        Dictionary<string, object?> DefaultPayment,
        string Error = "");
}

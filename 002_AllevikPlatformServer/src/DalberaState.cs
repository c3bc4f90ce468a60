/*
 * Immutable record grouping five single dictionaries and five lists of dictionaries, all keyed by
 * string with untyped object values.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Allevik.Platform.Server
{
    /// <summary>
    /// Values are typed as object, so readers must cast them, and record equality compares these
    /// collections by reference, not by content.
    /// </summary>
    internal sealed record DalberaState(Dictionary<string, object> Customer, Dictionary<string, object> Branch, Dictionary<string, object> Sales, Dictionary<string, object> Project, Dictionary<string, object> Existing, List<Dictionary<string, object>> Materials, List<Dictionary<string, object>> Warehouses, List<Dictionary<string, object>> Payments, List<Dictionary<string, object>> CollectionCustomers, List<Dictionary<string, object>> Accounts);
}

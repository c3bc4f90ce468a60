/*
 * Declares immutable records with value equality that carry gathered customer, sales, warehouse,
 * project and payment data, an execution request, and a document snapshot.
 */
using System.Collections.Generic;

namespace Allevik.Platform.Server
{
    /// <summary>
    /// Existing is the only nullable member; dictionary values are typed as object, so readers must
    /// cast each entry.
    /// </summary>
    internal sealed record NextrackState(Dictionary<string, object> Customer, Dictionary<string, object> Sales, Dictionary<string, object> Warehouse, Dictionary<string, object> Project, Dictionary<string, object>? Existing, List<Dictionary<string, object>> Materials, Dictionary<string, object> SourceCustomer, Dictionary<string, object> Branch, Dictionary<string, object> Payment, int ProjectId, string ErpStatus, string Error);
    /// <summary>
    /// Confirmed defaults to false when a caller passes only the ticket.
    /// </summary>
    internal sealed record NextrackExecute(string Ticket, bool Confirmed = false);
    internal sealed record NextrackSnapshot(Allevik.Platform.Application.NextrackDocument Document, NextrackOptions Options, string State, string Scope, long Expiry, string Nonce);
}

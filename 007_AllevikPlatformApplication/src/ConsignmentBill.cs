/*
 * Immutable bill request for a customer's project and collection, with optional interest, balance
 * date, rate and sales confirmations.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Allevik.Platform.Application;

namespace Allevik.Platform.Application;

public sealed record ConsignmentBill(string Scope, int CustomerId, int ProjectId,
    int CollectionId, string Version, int ServiceId, decimal Amount, bool Interest = false,
    DateOnly? BalanceDate = null, decimal InterestRate = 0,
    GeneratedSalesConfirmations? Confirmations = null);

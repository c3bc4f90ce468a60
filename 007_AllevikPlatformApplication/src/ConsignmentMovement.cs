/*
 * Records describe consignment movements with debt and credit amounts, a closure pairing one
 * movement with an amount, and requests to query, calculate or exempt movements.
 */
namespace Allevik.Platform.Application;

public sealed record ConsignmentMovement(int Id, DateTime? Date, string Number, int Type, int Module, int DocumentId, decimal Debt, decimal Credit, bool Turned, bool Exempt);

public sealed record ConsignmentClosure(ConsignmentMovement Debt, decimal Amount);


/// <summary>
/// ProjectId is -1 when the caller omits it.
/// </summary>
public sealed record ConsignmentQuery(int CustomerId, int ProjectId = -1);

public sealed record ConsignmentCalculate(string Scope, int CustomerId, int ProjectId, int CollectionId, string Version);

public sealed record ConsignmentExemption(string Scope, int CustomerId, int ProjectId, int[] Ids, string Version, bool Exempt);

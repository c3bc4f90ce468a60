/*
 * Immutable record for one Maya document and its lines, with two derived properties: a collection
 * flag from Mode and a reference from Sap or an override.
 */
using System;

namespace Allevik.Platform.Application;

public sealed record MayaDocument
(
	string Id, // REF.
	int Mode,
	string Number,
	string DocumentNumber,
	string Sap,
	string Order,
	DateTime Date,
	DateTime Due,
	DateTime ListedDue, // Due from Maya.
	string Customer,
	string CustomerName,
	string Salesperson,
	string ListedSalesperson, // Salesperson from Maya.
	string Description, //要件.
	decimal Total,
	int Type,
	string InvoiceType,
	DateTime Modified,
	string Currency,
	string Receipt,
	string Bank,
	string Check,
	string Receiver,
	MayaLine[] Lines,
	string? RecordCustomerName = null,
	string CollectionSalesperson = "",
	string Account = "",
	string PrincipalDebtor = "",
	string PaymentPlace = "",
	string? ReferenceOverride = null,
	string? RecordCustomerCode = null, // From record_customer.
	bool SapWasNull = false
)
{
	/// <summary>
	/// True only when Mode is 2; any other Mode value is not a collection.
	/// </summary>
	public bool Collection => Mode == 2;

	/// <summary>
	/// A non-null ReferenceOverride wins, even if empty; otherwise Sap is appended to "Maya", so
	/// Sap "123" gives "Maya123".
	/// </summary>
	public string Reference => ReferenceOverride ?? "Maya" + Sap;
};

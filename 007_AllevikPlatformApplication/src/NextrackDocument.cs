/*
 * Holds one document's header data, such as parties, dates, amounts, status and payment details,
 * together with its NextrackLine entries, as a sealed positional record with init-only properties.
 */
using System;

namespace Allevik.Platform.Application;

/// <summary>
/// The last five parameters may be omitted. Three of them default to empty strings, while
/// RecordCustomerName and ClientKey default to null. Record equality compares the Lines array by
/// reference, not by its elements.
/// </summary>
public sealed record NextrackDocument(
    string  Id,
    bool    Collection,
    string  Number,
    string  DocumentNumber,
    string  Reference,
    DateTime Date,
    DateTime Due,
    string  Customer,
    string  CustomerName,
    string  Salesperson,
    string  SalespersonName,
    string  Description,
    decimal Total,
    int     Type,
    string  Status,
    string  TransactionType,
    string  Currency,
    string  Bank,
    string  Account,
    string  Check,
    string  Order,
    string  InvoiceType,
    DateTime Modified,
    NextrackLine[] Lines,
    string  CollectionSalesperson = "",
    string  PaymentPlace          = "",
    string  PrincipalDebtor       = "",
    string? RecordCustomerName    = null,
    string? ClientKey             = null);

/*
 * Immutable records that pair a live bank posting source with the document to create from it (a
 * voucher, service invoice, cash document, cheque receipt or POS selection), plus one bulk rate
 * request; they carry data only and hold no logic.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record BankLiveVoucherPost(
    BankLivePosting Source,
    BankVoucherSave Voucher
    );

internal sealed record BankLiveInvoicePost(
    BankLivePosting Source,
    Allevik.Platform.Application.BankServiceInvoiceInput Invoice
    );

/// <summary>
/// Id, CounterBankId, Rate and CurrencyId may arrive in JSON as strings as well as numbers;
/// CurrencyId takes 0 when omitted.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record BankLiveBulkRateRequest(
    int Id,
    int CounterBankId,
    decimal Rate,
    string Scope,
    int CurrencyId = 0
    );

internal sealed record BankLiveCashPost(
    Allevik.Platform.Application.BankLivePosting Source,
    CashDocumentSave Voucher
    );

internal sealed record BankLiveChequePost(
    Allevik.Platform.Application.BankLivePosting Source,
    Allevik.Platform.Application.ChequeReceiptInput Voucher
    );

internal sealed record BankLivePosPost(
    Allevik.Platform.Application.BankLivePosting Source,
    string Scope,
    string Version,
    string Department,
    string Number,
    string NumberMode,
    int NumberTemplateId,
    List<BankPosSelection> Items
    );

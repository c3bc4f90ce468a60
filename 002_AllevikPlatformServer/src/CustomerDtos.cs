/*
 * Request shapes for customer card actions. Each names its owning customer, and menu and
 * installment writes also carry an Id and Version string. Optional menu fields default to null or
 * zero.
 */
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;
internal sealed record CustomerMenuWrite(int CustomerId, int Id, string Version, string Action, string? Text = null, int MaterialId = 0, decimal Incoming = 0, decimal Outgoing = 0, DateTime? Date = null);
internal sealed record CustomerInstallmentPayment(int CustomerId, int Id, string Version, CashDocumentSave Voucher);
internal sealed record CustomerB2bCreate(int CustomerId, string Code, string Name, string Password, string Warehouse, int PriceOrder, int StockView);
internal sealed record CustomerTaxpayerQuery(string Mode, int Id, string VergiNo, string TckNo);

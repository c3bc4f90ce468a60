using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// An order as the editor sends it for saving: Id 0 for a new order, Version the one read with
/// Existing; Header holds the Siparisler columns the form edits. A copy names its source in
/// CopyFromId/CopyVersion, a quote conversion its quote in QuoteConversion. Attachments lists the
/// order's files as kept (Id), changed (Description) or added (Data); null leaves them as they are.
/// </summary>
internal sealed record OrderSaveInput(string Kind, int Id, string Version, Dictionary<string, JsonElement> Header,
    OrderLineInput[] Lines, InvoiceCurrency? Currency = null, bool VatIncluded = false, bool MobileApproval = false,
    string NumberingMode = "manual", int NumberTemplateId = 0, int CopyFromId = 0, string CopyVersion = "",
    QuoteOrderReference? QuoteConversion = null, DocumentAttachmentInput[]? Attachments = null);

/// <summary>The saved order: its id, number and the version it now has.</summary>
internal sealed record OrderSaveReceipt(int Id, string Number, string Version);

/// <summary>A close/cancel/delete action on an order, confirmed against the Version previewed.</summary>
internal sealed record OrderActionInput(string Version, bool Confirmed = false, string Reason = "");

/// <summary>Links sales order lines to the invoice lines of the same customer and material between From and To.</summary>
internal sealed record OrderAutoLinkInput(DateTime From, DateTime To, int CustomerId = 0, bool Confirmed = false);

/// <summary>A list command applied to the order previewed at Version.</summary>
internal sealed record OrderListCommandInput(string Version, bool Confirmed = false, string Value = "");

/// <summary>The delivery location of an order.</summary>
internal sealed record OrderLocationInput(string Version, decimal Latitude, decimal Longitude, string Address = "");

/// <summary>The cutting lots planned for an order line.</summary>
internal sealed record OrderLotInput(string Version, OrderLotPlan[] Lots);
internal sealed record OrderLotPlan(int LotId, decimal Quantity);

/// <summary>The order/dispatch maintenance: recomputes realised quantities of the orders dated From to To.</summary>
internal sealed record OrderMaintenanceInput(DateTime From, DateTime To, bool Confirmed = false);

/// <summary>The header fields editable on a saved order without a full save.</summary>
internal sealed record OrderMetadataInput(string Version, string Description = "", string PrivateDescription = "",
    string SpecialCode = "", string DocumentNumber = "", bool MobileApproval = false);

/// <summary>The approval step applied to the order at Version.</summary>
internal sealed record OrderWorkflowInput(string Version, string Note = "");

/// <summary>The price of MaterialId for a line of document DocumentId (0: a new document).</summary>
internal sealed record DocumentLinePriceInput(string Kind, int DocumentId, int MaterialId, int CustomerId, DateTime Date,
    decimal UnitFactor = 1);

/// <summary>A loading order the order was put on.</summary>
internal sealed record OrderLoadingReference(int Id, string Number, DateTime? Date, bool Loaded);

/// <summary>A dispatch draft saved from an order conversion, dated DispatchDate.</summary>
internal sealed record DispatchEditInput(InvoiceEditInput Document, DateTime DispatchDate);

/// <summary>One due bucket of a customer's open balance.</summary>
internal sealed record CustomerAgingLine(string Label, decimal Amount);

/// <summary>A conversion that skips inactive lines found no active line; Lines names the ones skipped.</summary>
internal sealed class OrderInactiveOnlyException(IReadOnlyList<string> lines)
    : ArgumentException("Siparişte aktarılabilecek aktif kalem kalmadı: " + string.Join(", ", lines))
{
    internal IReadOnlyList<string> Lines { get; } = lines;
}

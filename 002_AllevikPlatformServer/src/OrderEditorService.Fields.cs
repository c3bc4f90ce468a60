using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    /// <summary>
    /// The batch conversion and import parts call the JSON readers and the context snapshot under
    /// these short names.
    /// </summary>
    static decimal D(JsonElement row, string field) => JsonDecimal(row, field);
    static string S(JsonElement row, string field) => JsonText(row, field);
    static InvoiceCurrency Currency(JsonElement row) => JsonCurrency(row);
    static string Snapshot(OrderWriteContext context) => SerializeWriteContext(context);

    /// <summary>
    /// A line whose measurements decide its quantity from the material card.
    /// </summary>
    static bool Measured(OrderLineInput line) => DocumentMeasurementFields.HasAny(line.Measurements);

    /// <summary>
    /// The batch conversion calls ConvertAsync under this name and argument order.
    /// </summary>
    Task<object> ApplyConversion(string kind, OrderConversionInput request, InvoiceEditorService documents,
        CancellationToken ct, bool batch, Func<Microsoft.Data.SqlClient.SqlConnection, Microsoft.Data.SqlClient.SqlTransaction,
            CancellationToken, Task<string>>? numberOverride, bool batchHidden)
        => ConvertAsync(kind, request, ct, batch, numberOverride, batchHidden, documents);
}

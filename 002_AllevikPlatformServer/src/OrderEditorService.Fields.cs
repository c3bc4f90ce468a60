using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    /// <summary>
    /// The constructor sets, and the other parts read, under these names the fields the first part
    /// declares.
    /// </summary>
    FormMenu apwd { get => forms; set => forms = value; }
    ErpIdentityService apwe { get => identity; set => identity = value; }
    ErpDatabaseSettings apwf { get => erpOptions; set => erpOptions = value; }
    Microsoft.Extensions.Configuration.IConfiguration apwg { get => configuration; set => configuration = value; }
    OrderSourceRules? apwh { get => rules; set => rules = value!; }
    FormMenu application => forms;
    ErpDatabaseSettings policy => erpOptions;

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

/*
 * Saves order metadata, looks up serial and variant references for special lines, and rejects
 * orders at the planning stage. It also provides static helpers that read fields from JSON rows.
 * Each write opens a company connection and builds an OrderSaveStore from a write context taken
 * from the authorized access. It also passes a callback that repeats authorization and requires
 * the fresh result to match the access checked first. Lookups confirm that the material card is
 * within the caller's scope before any references are read.
 */
using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    internal async Task<object> Metadata(string kind, int id, OrderMetadataInput input, CancellationToken ct)
    {
        DemandLive();
        // The mobile context is set before authorization, and ReauthorizeEdit repeats the same
        // order of calls.
        await MobileContext(kind, input.MobileApproval, ct);
        var access = await Authorize(kind, ct, "Duzenle", false, null);
        await using var c = forms.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // SaveMetadata receives a callback that reauthorizes with the same kind and mobile flag
        // and compares the result against this access.
        var saved = await new OrderSaveStore(c, await WriteContext(access, ct), erpOptions.CommandTimeoutSeconds, rules.Verify, null, false).SaveMetadata(kind, id, input, ct, async () =>
        {
            await ReauthorizeEdit(kind, input.MobileApproval, access, ct);
        });
        return saved;
    }

    private async Task ReauthorizeEdit(string kind, bool mobile, OrderEditorContext expected, CancellationToken ct)
    {
        await MobileContext(kind, mobile, ct);
        var actual = await Authorize(kind, ct, "Duzenle", false, null);
        // Demand compares the context captured before the write with the freshly authorized one.
        OperationAuthorityScope.Demand(expected, actual);
    }

    internal async Task<object> SpecialLineLookup(string kind, string target, int material, string search, int order, CancellationToken ct)
    {
        // A null search is allowed because null?.Length yields null and the comparison is false; a
        // 101-character search or a material of 0 throws.
        if (material <= 0 || search?.Length > 100) throw new ArgumentException("Seri/varyant malzemesi veya arama geçersiz.");
        // A positive order id means an existing order, which needs "Duzenle"; otherwise "Ekle" is
        // required.
        var context = await Authorize(kind, ct, order > 0 ? "Duzenle" : "Ekle", false, null);
        if (Demo) return new Ok<object[]>([]);
        await using var c = forms.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var cards = await SqlRowReader.Read(c, null, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", erpOptions.CommandTimeoutSeconds, ct, ("@id", material), ("@company", forms.SirketNo));
        // A missing card raises the same access-denied error as an out-of-scope card;
        // SingleOrDefault also throws on duplicate rows.
        var card = cards.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes, context.Access.Departments, S(card, "YetkiKodu"), S(card, "BolumKodu"))) throw new ErpAccessDeniedException();
        if (order > 0)
        {
            await using var t = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(ct);
            // For an existing order, the header is read inside a transaction so that a failure
            // stops the lookup; the verify callback is a no-op here.
            await new OrderSaveStore(c, await WriteContext(context, ct), erpOptions.CommandTimeoutSeconds, () => { }, null, false).ReadHeader(t, kind, order, ct);
            await t.CommitAsync(ct);
        }
        // Serial targets are filtered by access, order and mode type; every other target uses only
        // company, material and search.
        if (target is "serials" or "production-serials")
        {
            var rows = await OrderSerialReferences.Read(c, forms.SirketNo, context.Access, target, material, search ?? "", order, context.Mode.Type, erpOptions.CommandTimeoutSeconds, ct);
            return new Ok<List<Dictionary<string, object>>>(rows);
        }
        var references = await MaterialSpecialReferenceReader.Read(c, null, erpOptions.CommandTimeoutSeconds, forms.SirketNo, target, material, search ?? "", ct);
        return new Ok<List<Dictionary<string, object>>>(references);
    }

    internal async Task<object> PlanningRejection(string kind, int id, OrderActionInput input, CancellationToken ct, string program = "15-2-3")
    {
        DemandLive();
        var access = await Authorize(kind, ct, "Oku", true, program);
        // "purchases" selects the given-order flags, and any other kind selects the received-order
        // flags.
        var flag = kind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi";
        var alternate = kind == "purchases" ? "YetkiSatinalmaOnay" : "YetkiSatisOnay";
        // Either flag must be exactly true; a missing or non-boolean value counts as not granted.
        if (access.User.GetValueOrDefault(flag) is not true && access.User.GetValueOrDefault(alternate) is not true) throw new ErpAccessDeniedException();
        await using var c = forms.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var source = new OrderSaveStore(c, await WriteContext(access, ct), erpOptions.CommandTimeoutSeconds, rules.Verify, null, false);
        // A null input only previews the cancel action; a non-null input applies it with the same
        // permission check repeated.
        if (input is null) return await source.Preview(kind, id, "cancel", ct, true);
        return await source.Apply(kind, id, "cancel", input, ct, async () =>
        {
            var actual = await Authorize(kind, ct, "Oku", true, program);
            if (actual.User.GetValueOrDefault(flag) is not true && actual.User.GetValueOrDefault(alternate) is not true) throw new ErpAccessDeniedException();
            OperationAuthorityScope.Demand(access, actual);
        }, true, null);
    }

    private static readonly JsonSerializerOptions BatchJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Maps filterable column names to the value type used when filtering them.
    /// </summary>
    private static readonly Dictionary<string, string> BatchFilterFields = new()
    {
        ["No"] = "text", ["Tarih"] = "date", ["CariKodu"] = "text", ["CariAdi"] = "text",
        ["SevkDurumu"] = "text", ["IrsaliyeDurumu"] = "text", ["GenelToplam"] = "number"
    };

    private static readonly JsonSerializerOptions ConversionInputJson = new(JsonSerializerDefaults.Web);

    internal static decimal JsonDecimal(JsonElement row, string field)
    {
        // A missing field or a non-string, non-number value yields 0; for example, a row without
        // "DovizKuru" gives a rate of 0.
        if (!row.TryGetProperty(field, out var value) || value.ValueKind is not (JsonValueKind.String or JsonValueKind.Number)) return 0m;
        return JsonSerializer.Deserialize<decimal>(value, ErpDecimalJson.Api);
    }

    internal static string JsonText(JsonElement row, string field)
    {
        // A missing field, a non-string value or a null string all yield an empty string.
        if (!row.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.String) return "";
        return value.GetString() ?? "";
    }

    internal static InvoiceCurrency JsonCurrency(JsonElement row)
    {
        // The currency type is truncated to an integer, so 2.7 becomes 2.
        return new InvoiceCurrency((int)JsonDecimal(row, "DovizTuru"), JsonDecimal(row, "DovizKuru"));
    }

    internal static string SerializeWriteContext(OrderWriteContext context)
    {
        // Null options mean the serializer defaults, so property names keep their declared casing,
        // unlike the web-default options above.
        return JsonSerializer.Serialize(context, (JsonSerializerOptions)null);
    }
}

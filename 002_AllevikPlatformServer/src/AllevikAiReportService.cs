/*
 * Serves the customer-movement report offered by the AI assistant. Options returns the column set,
 * an optional customer and a scope built from the current user and company. Read checks
 * permissions, that scope and the request fields before reading movements. Project then limits
 * every returned row to the fields in Columns plus id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

internal sealed class AllevikAiReportService
{
    private readonly FormMenu menu;
    private readonly AllevikAiTools tools;
    private readonly SqlCustomerMovementReader reader;
    internal const string Kind = "customer-movements";

    /// <summary>
    /// Keeps the screen's columns whose field is in the list, in the screen definition's order, and
    /// retitles Bakiye, Borc and Alacak. This array drives the columns returned, the allowed sort
    /// fields, the filter types and the fields Project keeps.
    /// </summary>
    internal static readonly ScreenColumn[] Columns = CustomerMovementScreen.Definition.Columns
        .Where(c => new[] { "Tarih", "No", "BelgeNo", "TuruSozel", "Aciklama", "Borc", "Alacak", "Bakiye", "DovizTuruYazi", "DovizBorc", "DovizAlacak" }.Contains(c.Field))
        .Select(c => c with { Title = c.Field switch { "Bakiye" => "Dönem Bakiyesi TRY", "Borc" => "Borç TRY", "Alacak" => "Alacak TRY", _ => c.Title } })
        .ToArray();

    public AllevikAiReportService(FormMenu menu, AllevikAiTools tools, SqlCustomerMovementReader reader)
    {
        this.menu = menu;
        this.tools = tools;
        this.reader = reader;
    }

    internal async Task<object> Options(string kind, int? customerId, CancellationToken ct)
    {
        CheckKind(kind);
        // All three permission codes must pass before any customer is looked up; Read demands only
        // the first two.
        await tools.Demand("47-001", ct);
        await tools.Demand("4-2-5", ct);
        await tools.Demand("4-1-1", ct);
        var row = customerId is null ? null : await tools.CustomerById(customerId.Value, ct);
        // scope joins user id and company id with a colon; user 7 in company 3 gives 7:3.
        return new
        {
            scope = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}",
            kind,
            title = "Cari Hareket Raporu",
            columns = Columns,
            customer = row is null ? null : new { row.Id, row.Code, row.Name },
            resultScope = "Seçili şirket veritabanındaki yetkili cari hareketleri. Toplamlar filtrelenen döneme aittir; başka şirket/yıl veritabanı otomatik birleştirilmez."
        };
    }

    internal async Task<object> Read(string kind, string scope, MovementRequest request, CancellationToken ct)
    {
        CheckKind(kind);
        await tools.Demand("47-001", ct);
        await tools.Demand("4-2-5", ct);
        // Passes the caller's scope and a pair built the same way as in Options to
        // OperationAuthorityScope.Demand, tying this read to the user and company under which
        // options were fetched.
        OperationAuthorityScope.Demand(scope, $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}");
        // Only single-customer reads are allowed; AllCustomers or an id of zero or below is
        // rejected with 400.
        if (request.AllCustomers || request.CustomerId <= 0) throw new ArgumentException("Rapor için bir cari seçin.");
        if (!Columns.Any(c => c.Field == request.Sort)) throw new ArgumentException("Rapor sıralaması desteklenmiyor.");
        // The parsed filters are not kept; the call checks them against the columns, typing number
        // and balance formats as number and every other format as text.
        GridFilters.Parse(request.Filters, Columns.ToDictionary(
            c => c.Field,
            c => c.Format is "number" or "balance" ? "number" : "text"));
        // Both dates are required before the period rule is applied.
        if (request.From is not { } from || request.To is not { } to)
            throw new ArgumentException("Rapor tarihlerini belirtin.");
        AllevikAiReportPeriod.Validate(new AllevikAiReportPeriod(from, to));
        var row = await tools.CustomerById(request.CustomerId, ct);
        var result = await reader.Read(request, ct);
        return Project(result, scope);
    }

    /// <summary>
    /// Serializes the reader result with web defaults, then rebuilds each entry of items with only
    /// the properties whose names exactly match a column field or id (ordinal, case-sensitive).
    /// Absent items gives an empty list, absent total gives 0, absent demo gives false, and totals
    /// is copied or left null.
    /// </summary>
    internal static object Project(object result, string scope)
    {
        var serialized = JsonSerializer.SerializeToNode(result, new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject();
        var allow = Columns.Select(c => c.Field).Append("id").ToHashSet(StringComparer.Ordinal);
        var rows = new JsonArray();
        foreach (var item in serialized["items"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            var filtered = new JsonObject();
            foreach (var field in allow)
                if (item.TryGetPropertyValue(field, out var value)) filtered[field] = value?.DeepClone();
            rows.Add(filtered);
        }
        return new
        {
            scope,
            items = rows,
            total = serialized["total"]?.GetValue<int>() ?? 0,
            totals = serialized["totals"]?.DeepClone(),
            demo = serialized["demo"]?.GetValue<bool>() ?? false
        };
    }

    /// <summary>
    /// Any kind other than customer-movements raises ArgumentException, which the endpoints turn
    /// into a 400 response.
    /// </summary>
    private static void CheckKind(string kind)
    {
        if (kind != Kind) throw new ArgumentException("Bu AI rapor türü desteklenmiyor.");
    }
}

/*
 * Serves subcontract production documents over HTTP: Map registers GET routes for list, open,
 * options, lookup and record info, plus a POST save route. Each handler passes its work to With,
 * which runs it through WithProgram under this class's program code and an operation name, then
 * wraps the result with ProductionResults.Run.
 */
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Body of the save route; omitted members keep these defaults, e.g. Currency and UnitSequence
/// become 1.
/// </summary>
internal sealed record SubcontractProductionWrite(
    string Scope, string Action, int Id = 0, string? Version = null, string? No = "",
    int MaterialId = 0, int OperationId = 0, int WarehouseId = 0, decimal Quantity = 0m,
    string? Unit = "", int UnitSequence = 1, decimal? UnitFactor = null, string? Description = "",
    DateTime? Date = null, string? DocumentNo = "", int CustomerId = 0, int Currency = 1,
    decimal? Price = null, decimal Waste = 0m, string? WasteReason = "", int MovementId = 0,
    int State = 0, bool Confirmed = false, bool ExcessConfirmed = false);

internal sealed class SubcontractProductionService
{
    private readonly ProductionDocumentService Svc;
    /// <summary>
    /// Program code used by both WithProgram and Permission calls in this class.
    /// </summary>
    internal const string Program = "5-2-17";

    public SubcontractProductionService(ProductionDocumentService access) => Svc = access;

    /// <summary>
    /// Builds a new store for every call from the three values WithProgram supplies.
    /// </summary>
    private Task<object?> With(string op, Func<SubcontractProductionStore, Task<object?>> work, CancellationToken ct) =>
        Svc.WithProgram(Program, op, (c, x, t) => work(new SubcontractProductionStore(c, x, t)), ct);

    /// <summary>
    /// Combines the list for one state, the store's scope and price flag, and the "Ekle" and
    /// "Duzenle" permissions, all awaited in turn inside one With call.
    /// </summary>
    private async Task<object?> Definition(int state, CancellationToken ct) => await With("Oku", async s => (object?)new
    {
        list = await s.List(state, ct),
        scope = s.ScopeValue,
        canPrices = s.CanPrices,
        permissions = new
        {
            canCreate = await Svc.Permission("Ekle", ct, Program),
            canUpdate = await Svc.Permission("Duzenle", ct, Program),
        },
    }, ct);

    internal static void Map(WebApplication app)
    {
        // A missing state query value becomes 0.
        app.MapGet("/api/production/subcontracts", (int? state, SubcontractProductionService s, CancellationToken ct) => ProductionResults.Run(() => s.Definition(state ?? 0, ct)));
        app.MapGet("/api/production/subcontracts/{id:int}", (int id, SubcontractProductionService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Open(id, ct), ct)));
        app.MapGet("/api/production/subcontracts/options", (SubcontractProductionService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Options(ct), ct)));
        // Absent query values default to search "", page 1, 100 per page, sorted by "code"
        // ascending; filters may stay null.
        app.MapGet("/api/production/subcontracts/lookup/{kind}", (string kind, string? search, int? page, int? pageSize, string? sort, bool? descending, string? filters, SubcontractProductionService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Lookup(kind, search ?? "", page ?? 1, ct, pageSize ?? 100, sort ?? "code", descending ?? false, filters), ct)));
        app.MapGet("/api/production/subcontracts/{id:int}/record-info", (int id, int? page, string? search, SubcontractProductionService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.RecordInfo(id, page ?? 1, search ?? "", ct), ct)));
        // Only an Action of exactly "new" runs under "Ekle"; any other value runs under "Duzenle".
        app.MapPost("/api/production/subcontracts/save", (SubcontractProductionWrite input, SubcontractProductionService s, CancellationToken ct) => ProductionResults.Run(() => s.With(input.Action == "new" ? "Ekle" : "Duzenle", x => x.Save(input, ct), ct)));
    }
}

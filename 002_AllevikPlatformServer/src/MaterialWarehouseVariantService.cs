/*
 * Serves the material card's warehouse stock parameters and variants over HTTP, each route wrapped
 * in MaterialOptionSetEndpoints.Result so that errors map to statuses. Access loads the user's
 * access to program 1-1-1 and, for any operation other than "Oku", also requires that operation's
 * permission. Run checks access first, then opens a company connection, starts a serializable
 * transaction, runs the store action and commits only when the action returns. ParameterList is
 * the exception: it reads on a plain connection with no transaction. The stores get settings and
 * the company number, and are handed the connection and transaction on each call.
 */
using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>One variant row to add: a VaryantDetaylari id for each of the eight variant fields.</summary>
internal sealed record MaterialVariantInsert(int[] Combination);

/// <summary>
/// The barcode text for one variant; it reaches the store as sent.
/// </summary>
internal sealed record MaterialVariantBarcode(string Value);

/// <summary>
/// The material card's (program 1-1-1) warehouse stock parameters and variants: the user reads the
/// program in the session's company and holds the operation's right for a change; each call runs on
/// the company connection in one transaction.
/// </summary>
internal sealed class MaterialWarehouseVariantService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    /// <summary>
    /// The program code used both for reading access and for operation permission checks.
    /// </summary>
    const string Program = "1-1-1";

    internal static void Map(WebApplication app)
    {
        // Page defaults to 1 and size to 50. Descending applies only when it is explicitly true.
        app.MapGet("/api/materials/warehouse-parameters", (int? page, int? size, string? search, string? sort, bool? descending, string? filters, MaterialWarehouseVariantService s, CancellationToken ct) =>
            MaterialOptionSetEndpoints.Result(() => s.ParameterList(page ?? 1, size ?? 50, search, sort, descending == true, filters, ct)));
        app.MapGet("/api/materials/{material:int}/warehouse-parameters", (int material, MaterialWarehouseVariantService s, CancellationToken ct) => MaterialOptionSetEndpoints.Result(() => s.Parameters(material, ct)));
        app.MapPost("/api/materials/{material:int}/warehouse-parameters", (int material, MaterialWarehouseParameterSave input, MaterialWarehouseVariantService s, CancellationToken ct) => MaterialOptionSetEndpoints.Result(() => s.ApplyParameters(material, input, ct)));
        app.MapGet("/api/materials/{material:int}/variants", (int material, MaterialWarehouseVariantService s, CancellationToken ct) => MaterialOptionSetEndpoints.Result(() => s.Variants(material, ct)));
        app.MapPost("/api/materials/{material:int}/variants", (int material, MaterialVariantInsert input, MaterialWarehouseVariantService s, CancellationToken ct) => MaterialOptionSetEndpoints.Result(() => s.InsertVariant(material, input, ct)));
        app.MapPost("/api/materials/{material:int}/variants/{id:int}/clone", (int material, int id, MaterialWarehouseVariantService s, CancellationToken ct) => MaterialOptionSetEndpoints.Result(() => s.CloneVariant(material, id, ct)));
        app.MapPost("/api/materials/{material:int}/variants/{id:int}/barcode", (int material, int id, MaterialVariantBarcode input, MaterialWarehouseVariantService s, CancellationToken ct) => MaterialOptionSetEndpoints.Result(() => s.VariantBarcode(material, id, input, ct)));
        app.MapPost("/api/materials/{material:int}/variants/{id:int}/delete", (int material, int id, MaterialWarehouseVariantService s, CancellationToken ct) => MaterialOptionSetEndpoints.Result(() => s.DeleteVariant(material, id, ct)));
    }

    async Task<CustomerAccess> Access(string operation, CancellationToken ct)
    {
        var (user, access) = await identities.ReadAccessAsync(menu, Program, ct);
        // "Oku" needs only access to the program, while Duzenle, Ekle and Cikar also need the
        // operation's permission. A denial becomes 403 through Result.
        if (operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, Program)) throw new ErpAccessDeniedException();
        return access;
    }

    async Task<object> Run(string operation, Func<SqlConnection, SqlTransaction, CustomerAccess, Task<object>> action, CancellationToken ct)
    {
        // Access is checked before any connection is opened, so a denied user never reaches the
        // database.
        var access = await Access(operation, ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // If the action throws, CommitAsync is never reached and disposing the uncommitted
        // transaction rolls it back.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var result = await action(connection, transaction, access);
        await transaction.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Each property access builds a new store from settings and the session's company number;
    /// neither store holds the connection.
    /// </summary>
    SqlMaterialWarehouseParameterStore ParameterStore => new(settings, menu.SirketNo);
    SqlMaterialVariantStore VariantStore => new(settings, menu.SirketNo);

    internal async Task<object> ParameterList(int page, int size, string? search, string? sort, bool descending, string? filters, CancellationToken ct)
    {
        // Page must be 1 to 100000, size 1 to 100 and search at most 100 characters; these are
        // checked before access is read.
        if (page is < 1 or > 100000 || size is < 1 or > 100 || search?.Length > 100) throw new ArgumentException("Sayfa, sayfa boyutu veya arama geçersiz.");
        var access = await Access("Oku", ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // A null search or sort is passed as empty text; the reader gets only the command timeout
        // from settings.
        return await new SqlMaterialWarehouseParameterListReader(settings.CommandTimeoutSeconds).List(connection, menu.SirketNo, access, page, size, search ?? "", sort ?? "", descending, filters, ct);
    }

    /// <summary>A positive material reads that card; zero or below every material but classes.</summary>
    internal Task<object> Parameters(int material, CancellationToken ct) => Run("Oku", async (c, t, a) => await ParameterStore.Snapshot(c, t, a, material, ct), ct);

    /// <summary>
    /// Saving needs the Duzenle right and answers Saved = true once Apply returns and the
    /// transaction commits.
    /// </summary>
    internal Task<object> ApplyParameters(int material, MaterialWarehouseParameterSave input, CancellationToken ct) =>
        Run("Duzenle", async (c, t, a) => { await ParameterStore.Apply(c, t, a, material, input, ct); return new { Saved = true }; }, ct);

    /// <summary>
    /// Variants and the detail list are read in the same transaction, so they come from one
    /// consistent state.
    /// </summary>
    internal Task<object> Variants(int material, CancellationToken ct) =>
        Run("Oku", async (c, t, _) => new { Items = await VariantStore.Read(c, t, material, ct), Details = await VariantStore.Details(c, t, ct) }, ct);

    internal Task<object> InsertVariant(int material, MaterialVariantInsert input, CancellationToken ct)
    {
        // The combination needs one value per entry of MaterialVariantRules.Fields. A null array
        // compares as null and is rejected too, before any access check.
        if (input.Combination?.Length != MaterialVariantRules.Fields.Length) throw new ArgumentException("Varyant birleşimi her varyant alanı için bir değer taşımalıdır.");
        return Run("Ekle", async (c, t, _) => new { Id = await VariantStore.Insert(c, t, material, input.Combination, ct) }, ct);
    }

    /// <summary>
    /// Variant first confirms that the id belongs to this material, and the row it returns is the
    /// source the store clones.
    /// </summary>
    internal Task<object> CloneVariant(int material, int id, CancellationToken ct) =>
        Run("Ekle", async (c, t, _) => new { Id = await VariantStore.Clone(c, t, material, await Variant(c, t, material, id, ct), ct) }, ct);

    /// <summary>
    /// The Variant lookup ties the id to the material before the barcode is written by id alone.
    /// </summary>
    internal Task<object> VariantBarcode(int material, int id, MaterialVariantBarcode input, CancellationToken ct) =>
        Run("Duzenle", async (c, t, _) => { await Variant(c, t, material, id, ct); await VariantStore.Barcode(c, t, id, input.Value, ct); return new { Saved = true }; }, ct);

    /// <summary>
    /// Deleting needs the Cikar right, and the store receives both the material and the id.
    /// </summary>
    internal Task<object> DeleteVariant(int material, int id, CancellationToken ct) =>
        Run("Cikar", async (c, t, _) => { await VariantStore.Delete(c, t, material, id, ct); return new { Deleted = true }; }, ct);

    /// <summary>
    /// One variant of the material, read with the material's locked set; any other id is denied.
    /// </summary>
    async Task<Dictionary<string, object?>> Variant(SqlConnection c, SqlTransaction t, int material, int id, CancellationToken ct) =>
        (await VariantStore.Read(c, t, material, ct)).SingleOrDefault(r => Convert.ToInt32(r["Id"]) == id) ?? throw new ErpAccessDeniedException();
}

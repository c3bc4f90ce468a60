/*
 * Registers the integration HTTP routes under /api/integrations and turns each service call's
 * result or exception into an HTTP response. Each route is a thin lambda that takes
 * IntegrationService, OrderImportService or AccountingVoucherService from dependency injection and
 * hands one service call to a wrapper. Map is the entry point and calls one mapper per
 * integration. Result is the common wrapper: it passes an IResult through unchanged, serializes
 * any other value, and maps known exceptions to problem responses. The Dalbera, Maya, Nextrack,
 * Panorama and Pelbetra wrappers call Result and add mappings for HTTP, timeout or XML failures,
 * while Koska has its own complete wrapper.
 */
namespace Allevik.Platform.Server;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

/// <summary>
/// Holds no state. Every handler receives its services and a cancellation token per request, so
/// these methods only register routes and shape responses.
/// </summary>
internal static class IntegrationEndpoints
{
    /// <summary>
    /// Call this once during startup, before the app starts serving. Calling it twice registers
    /// every template twice, and ASP.NET Core then reports an ambiguous route match at request
    /// time.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        MapEvrim(app);
        MapPdm(app);
        MapKolayBi(app);
        MapElektra(app);
        MapEtiEsgo(app);
        MapNextrack(app);
        MapMaya(app);
        MapKoska(app);
        MapDalbera(app);
        MapDalberaExcel(app);
        MapPelbetra(app);
        MapMedica(app);
        MapSdr(app);
        MapVisionPlus(app);
        MapLantekNew(app);
        MapPanorama(app);
        // Liper, e-commerce and B2B pass exactDecimals: false explicitly, which is the same as the
        // default, so a non-IResult value goes out through Results.Ok with the default serializer.
        app.MapGet("/api/integrations/liper/context", ([FromServices] IntegrationService service, CancellationToken ct) => Result(() => service.LiperContext(ct), exactDecimals: false));
        // The {mode} segment accepts any single path segment and reaches the service as a plain
        // string. If the service rejects it with an ArgumentException, Result turns that into a
        // 400 with the exception's message.
        app.MapGet("/api/integrations/e-commerce/{mode}/context", (string mode, [FromServices] IntegrationService service, CancellationToken ct) => Result(() => service.ECommerceContext(mode, ct), exactDecimals: false));
        app.MapGet("/api/integrations/b2b/{mode}", (string mode, [FromServices] IntegrationService service, CancellationToken ct) => Result(() => service.B2bDirectory(mode, ct), exactDecimals: false));
        // Preview and execute bind the same LiperImportCommand body and differ only in the
        // boolean: false for preview, true for execute.
        app.MapPost("/api/integrations/liper/preview", (LiperImportCommand input, [FromServices] IntegrationService service, CancellationToken ct) => Result(() => service.Liper(input, false, ct), exactDecimals: false));
        app.MapPost("/api/integrations/liper/execute", (LiperImportCommand input, [FromServices] IntegrationService service, CancellationToken ct) => Result(() => service.Liper(input, true, ct), exactDecimals: false));
    }

    /// <summary>
    /// Shared response wrapper. It runs the service call and returns either the value as a 200
    /// response or a problem response chosen by exception type. Exceptions it does not catch, such
    /// as HttpRequestException or TaskCanceledException, leave this method through the awaited task
    /// and reach any outer wrapper.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> action, bool exactDecimals = false)
    {
        // The action is invoked inside the try, so an exception thrown synchronously before the
        // service returns its task is mapped in the same way as one thrown from the awaited task.
        try
        {
            var value = await action();
            // A value that already is an IResult, such as a file or a custom status, is returned
            // unchanged. Otherwise exactDecimals picks the serializer: with true, a DTO goes
            // through Results.Json using the ErpDecimalJson.Api options; with false, it goes
            // through Results.Ok with default JSON settings. Both give status 200.
            return value as IResult ?? (exactDecimals ? Results.Json(value, ErpDecimalJson.Api) : Results.Ok(value));
        }
        catch (ArgumentException exception)
        {
            // Derived types such as ArgumentNullException and ArgumentOutOfRangeException land
            // here too. The exception message is sent to the client as the problem detail, so
            // service messages thrown this way are what the user sees.
            return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: exception.Message);
        }
        catch (ArithmeticException)
        {
            // Catches OverflowException and DivideByZeroException as well, because both derive
            // from ArithmeticException. The detail is fixed text, so the exception's own message
            // is not exposed.
            return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: "Entegrasyon değerleri ERP sayısal aralığını aşıyor veya hesaplanamıyor.");
        }
        catch (CardRuleException exception)
        {
            // The status code comes from the exception itself, so the service decides whether a
            // card rule failure is a 400, 409 or another code.
            return Results.Problem(statusCode: exception.Status, detail: exception.Message);
        }
        catch (ErpAccessDeniedException)
        {
            // Access denial becomes 403 with fixed text. No details from the exception reach the
            // client.
            return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Entegrasyon işlemi için yetkiniz bulunmuyor.");
        }
        catch (CompanySelectionRequiredException)
        {
            // A missing company selection becomes 409, which tells the client to pick a company
            // first rather than retry the request unchanged.
            return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Önce şirket seçin.");
        }
        catch (SqlException)
        {
            // Any SqlException becomes 503. The fixed text asks the user to refresh the result and
            // check it, so database error details are never returned.
            return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: "Entegrasyon tamamlanamadı. Sonucu yenileyip kontrol edin.");
        }
    }

    /// <summary>
    /// Each handler here relies on minimal API inference to resolve IntegrationService from
    /// dependency injection without [FromServices]. Every route goes through DalberaResult rather
    /// than Result directly.
    /// </summary>
    private static void MapDalbera(WebApplication app)
    {
        app.MapGet("/api/integrations/dalbera/context", (IntegrationService s, CancellationToken ct) => DalberaResult(() => s.DalberaContext(ct)));
        app.MapPost("/api/integrations/dalbera/parameters", (DalberaParameterSave input, IntegrationService s, CancellationToken ct) => DalberaResult(() => s.DalberaSaveParameters(input, ct)));
        app.MapPost("/api/integrations/dalbera/list", (DalberaList input, IntegrationService s, CancellationToken ct) => DalberaResult(() => s.DalberaListDocuments(input, ct)));
        app.MapPost("/api/integrations/dalbera/edit", (DalberaEdit input, IntegrationService s, CancellationToken ct) => DalberaResult(() => s.DalberaEditNumber(input, ct)));
        app.MapPost("/api/integrations/dalbera/execute", (DalberaExecute input, IntegrationService s, CancellationToken ct) => DalberaResult(() => s.DalberaTransfer(input, ct)));
    }

    /// <summary>
    /// Dalbera calls go through Result with exact decimals, and this outer try adds mappings for
    /// the remote service. An unreachable service gives 502 and a timeout gives 504. Result does
    /// not catch these types, so they arrive here.
    /// </summary>
    private static async Task<IResult> DalberaResult(Func<Task<object>> action)
    {
        try
        {
            // The await has to stay inside this try. Returning the task without awaiting it would
            // let a faulted task carrying HttpRequestException or TaskCanceledException skip the
            // catches below.
            return await Result(action, exactDecimals: true);
        }
        catch (HttpRequestException)
        {
            return Results.Problem(statusCode: StatusCodes.Status502BadGateway, detail: "Dalbera servisine erişilemedi.");
        }
        catch (TaskCanceledException)
        {
            // The detail text asks the user to refresh the list and check the record state,
            // because a timed-out transfer may or may not have completed on the remote side.
            return Results.Problem(statusCode: StatusCodes.Status504GatewayTimeout, detail: "Dalbera işlemi zaman aşımına uğradı. Listeyi yenileyerek kayıt durumunu kontrol edin.");
        }
        catch (OverflowException)
        {
            return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: "Dalbera mali hesabı sayısal sınırı aşıyor.");
        }
    }

    /// <summary>
    /// Every Dalbera Excel route uses exactDecimals: true. The context and preferences routes also
    /// receive WebPreferencesStore and pass it through to the service.
    /// </summary>
    private static void MapDalberaExcel(WebApplication app)
    {
        app.MapGet("/api/integrations/dalbera-excel/context",
            (IntegrationService s, WebPreferencesStore p, CancellationToken c) =>
                Result(() => s.DalberaExcelContext(p, c), exactDecimals: true));
        // search is an optional query value and is null when the query string omits it.
        app.MapGet("/api/integrations/dalbera-excel/warehouses",
            (string? search, IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelWarehouses(search, c), exactDecimals: true));
        // The read step binds an OrderImportFile body, not a Dalbera-specific type.
        app.MapPost("/api/integrations/dalbera-excel/read",
            (OrderImportFile i, IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelRead(i, c), exactDecimals: true));
        // rows and delete-preview both bind the same DalberaExcelTable body.
        app.MapPost("/api/integrations/dalbera-excel/rows",
            (DalberaExcelTable i, IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelRows(i, c), exactDecimals: true));
        app.MapPost("/api/integrations/dalbera-excel/preview",
            (DalberaExcelPreview i, IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelPreview(i, c), exactDecimals: true));
        // validate binds the same DalberaExcelPreview body as preview and calls a separate service
        // method.
        app.MapPost("/api/integrations/dalbera-excel/validate",
            (DalberaExcelPreview i, IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelValidate(i, c), exactDecimals: true));
        // DalberaExcelRun receives true for refresh and false for execute. This is the reverse of
        // the Elektra, KolayBi, PDM, Liper and Evrim routes, where true means execute.
        app.MapPost("/api/integrations/dalbera-excel/refresh",
            (DalberaExcelExecute i, IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelRun(i, true, c), exactDecimals: true));
        app.MapPost("/api/integrations/dalbera-excel/execute",
            (DalberaExcelExecute i, IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelRun(i, false, c), exactDecimals: true));
        app.MapPost("/api/integrations/dalbera-excel/edit",
            (DalberaExcelEdit i, IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelEdit(i, c), exactDecimals: true));
        // prepare-series takes no body, only the services and the token.
        app.MapPost("/api/integrations/dalbera-excel/prepare-series",
            (IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelPrepare(c), exactDecimals: true));
        app.MapPost("/api/integrations/dalbera-excel/preferences",
            (DalberaExcelRemembered i, IntegrationService s,
                WebPreferencesStore p, CancellationToken c) =>
                Result(() => s.DalberaExcelPreferences(i, p, c), exactDecimals: true));
        app.MapPost("/api/integrations/dalbera-excel/delete-preview",
            (DalberaExcelTable i, IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelDeletePreview(i, c), exactDecimals: true));
        // delete binds its own DalberaExcelDelete body, which differs from the DalberaExcelTable
        // body of delete-preview.
        app.MapPost("/api/integrations/dalbera-excel/delete",
            (DalberaExcelDelete i, IntegrationService s, CancellationToken c) =>
                Result(() => s.DalberaExcelDelete(i, c), exactDecimals: true));
    }

    /// <summary>
    /// Elektra passes false for preview and true for execute, and every route uses exact decimal
    /// JSON.
    /// </summary>
    private static void MapElektra(WebApplication app)
    {
        app.MapGet("/api/integrations/elektra/context", ([FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.ElektraContext(ct), exactDecimals: true));
        // [FromQuery] makes search an optional query string value, which is null when absent.
        app.MapGet("/api/integrations/elektra/materials", ([FromQuery] string? search, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.ElektraMaterials(search, ct), exactDecimals: true));
        app.MapPost("/api/integrations/elektra/read", (ElektraReadCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.ElektraRead(input, ct), exactDecimals: true));
        app.MapPost("/api/integrations/elektra/rows", (ElektraRowsCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.ElektraRows(input, ct), exactDecimals: true));
        app.MapPost("/api/integrations/elektra/preview", (ElektraImportCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.ElektraRun(input, false, ct), exactDecimals: true));
        app.MapPost("/api/integrations/elektra/execute", (ElektraImportCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.ElektraRun(input, true, ct), exactDecimals: true));
    }

    /// <summary>
    /// The context and parameters routes also inject OrderImportService and pass it into the
    /// IntegrationService call.
    /// </summary>
    private static void MapEtiEsgo(WebApplication app)
    {
        app.MapGet("/api/integrations/eti-esgo/context", ([FromServices] IntegrationService s, [FromServices] OrderImportService orders, CancellationToken ct) => Result(() => s.EtiContext(orders, ct), exactDecimals: true));
        app.MapPost("/api/integrations/eti-esgo/parameters", (EtiSettingsSave input, [FromServices] IntegrationService s, [FromServices] OrderImportService orders, CancellationToken ct) => Result(() => s.EtiParameters(input, orders, ct), exactDecimals: true));
        // Registers three POST routes that share one handler shape. foreach gives each iteration
        // its own variable, so the read route passes "read" to EtiRun, preview passes "preview"
        // and execute passes "execute". Adding a word to the array adds a route.
        foreach (var action in new[] { "read", "preview", "execute" })
            app.MapPost("/api/integrations/eti-esgo/" + action, (EtiEsgoCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.EtiRun(input, action, ct), exactDecimals: true));
    }

    /// <summary>
    /// All Evrim routes use Result's default exactDecimals: false, so non-IResult values go through
    /// Results.Ok.
    /// </summary>
    private static void MapEvrim(WebApplication app)
    {
        app.MapGet("/api/integrations/evrim/context", ([FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.EvrimContext(ct)));
        // pool and unassigned call the same EvrimList. pool passes false and unassigned passes
        // true.
        app.MapGet("/api/integrations/evrim/pool", ([FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.EvrimList(false, ct)));
        app.MapGet("/api/integrations/evrim/unassigned", ([FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.EvrimList(true, ct)));
        app.MapPost("/api/integrations/evrim/selection", (EvrimSelection input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.EvrimSelect(input, ct)));
        app.MapPost("/api/integrations/evrim/preview", (EvrimImportCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.EvrimRun(input, false, ct)));
        app.MapPost("/api/integrations/evrim/execute", (EvrimImportCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.EvrimRun(input, true, ct)));
        // {action} is any single path segment and reaches EvrimCommand as a string. Its meaning is
        // decided entirely by the service.
        app.MapPost("/api/integrations/evrim/pool/{action}", (string action, EvrimPoolCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.EvrimCommand(action, input, ct)));
        // The accounting routes use AccountingVoucherService. The {id:int} constraint means a
        // non-integer segment does not match this route at all.
        app.MapGet("/api/integrations/evrim/accounting/{id:int}/preview", (int id, [FromServices] AccountingVoucherService s, CancellationToken ct) => Result(() => s.EvrimPreview(id, ct)));
        app.MapPost("/api/integrations/evrim/accounting", (EvrimPostingCommand input, [FromServices] AccountingVoucherService s, CancellationToken ct) => Result(() => s.EvrimPost(input, ct)));
        app.MapGet("/api/integrations/evrim/accounting/{id:int}/related", (int id, [FromServices] AccountingVoucherService s, CancellationToken ct) => Result(() => s.EvrimRelated(id, ct)));
        // This GET has no body, so it builds an EvrimPostingCommand carrying only the route id.
        // The string fields are empty, both flags are false and the last field is "manual". It
        // then calls EvrimUnpost with false.
        app.MapGet("/api/integrations/evrim/accounting/{id:int}/delete-preview", (int id, [FromServices] AccountingVoucherService s, CancellationToken ct) => Result(() => s.EvrimUnpost(new EvrimPostingCommand(id, "", "", false, false, "", "manual"), false, ct)));
        // The real delete takes the full command from the body and calls EvrimUnpost with true.
        app.MapPost("/api/integrations/evrim/accounting/delete", (EvrimPostingCommand input, [FromServices] AccountingVoucherService s, CancellationToken ct) => Result(() => s.EvrimUnpost(input, true, ct)));
    }

    /// <summary>
    /// KolayBi follows the preview false / execute true pattern with exact decimal JSON throughout.
    /// </summary>
    private static void MapKolayBi(WebApplication app)
    {
        app.MapGet("/api/integrations/kolaybi/context", ([FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.KolayBiContext(ct), exactDecimals: true));
        app.MapPost("/api/integrations/kolaybi/parameters", (KolayBiParameterSave input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.KolayBiSaveParameters(input, ct), exactDecimals: true));
        app.MapPost("/api/integrations/kolaybi/list", (KolayBiListCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.KolayBiList(input, ct), exactDecimals: true));
        app.MapPost("/api/integrations/kolaybi/preview", (KolayBiImportCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.KolayBiRun(input, false, ct), exactDecimals: true));
        app.MapPost("/api/integrations/kolaybi/execute", (KolayBiImportCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.KolayBiRun(input, true, ct), exactDecimals: true));
    }

    /// <summary>
    /// Every Koska route passes WebPreferencesStore to the service and goes through KoskaResult
    /// rather than Result.
    /// </summary>
    internal static void MapKoska(WebApplication app)
    {
        // send passes true to KoskaRun and list passes false, and both bind the same KoskaCommand
        // body.
        app.MapGet("/api/integrations/koska/context", (IntegrationService s, WebPreferencesStore p, CancellationToken ct) => KoskaResult(() => s.KoskaContext(p, ct)));
        app.MapPost("/api/integrations/koska/send", (KoskaCommand input, IntegrationService s, WebPreferencesStore p, CancellationToken ct) => KoskaResult(() => s.KoskaRun(input, true, p, ct)));
        app.MapPost("/api/integrations/koska/list", (KoskaCommand input, IntegrationService s, WebPreferencesStore p, CancellationToken ct) => KoskaResult(() => s.KoskaRun(input, false, p, ct)));
    }

    /// <summary>
    /// A standalone wrapper with its own catch list, covering service, database, HTTP, timeout and
    /// XML failures in one try. It catches no ArithmeticException and never calls Result.
    /// </summary>
    private static async Task<IResult> KoskaResult(Func<Task<object>> action)
    {
        try
        {
            // Every value, including an IResult, is serialized through Results.Json with the
            // ErpDecimalJson.Api options. The await sits inside the try so that a faulted task is
            // caught below.
            return Results.Json(await action(), ErpDecimalJson.Api);
        }
        catch (ArgumentException exception)
        {
            return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: exception.Message);
        }
        catch (CardRuleException exception)
        {
            return Results.Problem(statusCode: exception.Status, detail: exception.Message);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Koska entegrasyonu için yetkiniz bulunmuyor.");
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Önce şirket seçin.");
        }
        catch (SqlException)
        {
            // The detail tells the user that if sending had started, they should check the outcome
            // with "Kayıtları Getir" (fetch records).
            return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: "Koska verisine erişilemedi. Gönderim başlatıldıysa Kayıtları Getir ile sonucu kontrol edin.");
        }
        catch (HttpRequestException)
        {
            // An unreachable Koska service becomes 502.
            return Results.Problem(statusCode: StatusCodes.Status502BadGateway, detail: "Koska servisine erişilemedi.");
        }
        catch (TaskCanceledException)
        {
            // Any TaskCanceledException reaching this point becomes 504.
            return Results.Problem(statusCode: StatusCodes.Status504GatewayTimeout, detail: "Koska servisi zaman aşımına uğradı.");
        }
        catch (System.Xml.XmlException)
        {
            // An XML response from Koska that cannot be parsed is treated as a bad upstream
            // answer, giving 502.
            return Results.Problem(statusCode: StatusCodes.Status502BadGateway, detail: "Koska servis yanıtı okunamadı.");
        }
    }

    private static void MapMaya(WebApplication app)
    {
        // All Maya routes go through MayaResult, so they get exact decimal JSON plus the 502 and
        // 504 mappings.
        app.MapGet("/api/integrations/maya/context", ([FromServices] IntegrationService s, CancellationToken ct) => MayaResult(() => s.MayaContext(ct)));
        app.MapPost("/api/integrations/maya/parameters", (MayaParameterSave input, [FromServices] IntegrationService s, CancellationToken ct) => MayaResult(() => s.MayaSave(input, ct)));
        app.MapPost("/api/integrations/maya/list", (MayaList input, [FromServices] IntegrationService s, CancellationToken ct) => MayaResult(() => s.MayaListDocuments(input, ct)));
        app.MapPost("/api/integrations/maya/edit", (MayaEdit input, [FromServices] IntegrationService s, CancellationToken ct) => MayaResult(() => s.MayaEdit(input, ct)));
        app.MapPost("/api/integrations/maya/execute", (MayaExecute input, [FromServices] IntegrationService s, CancellationToken ct) => MayaResult(() => s.MayaTransfer(input, ct)));
    }

    /// <summary>
    /// Same shape as DalberaResult: exact decimals, 502 when the service is unreachable, and 504
    /// with a hint to refresh the list.
    /// </summary>
    private static async Task<IResult> MayaResult(Func<Task<object>> action)
    {
        try
        {
            // The await inside the try is what lets the HTTP and timeout exceptions from the
            // service be caught below.
            return await Result(action, exactDecimals: true);
        }
        catch (HttpRequestException)
        {
            // Any HttpRequestException from the Maya calls becomes 502 with fixed text.
            return Results.Problem(statusCode: StatusCodes.Status502BadGateway, detail: "Maya servisine erişilemedi.");
        }
        catch (TaskCanceledException)
        {
            // Any TaskCanceledException becomes 504, and the text asks the user to refresh the
            // list and check.
            return Results.Problem(statusCode: StatusCodes.Status504GatewayTimeout, detail: "Maya işlemi zaman aşımına uğradı. Listeyi yenileyip kontrol edin.");
        }
    }

    /// <summary>
    /// Medica uses plain Result with exact decimals, so it has no 502 or 504 mapping.
    /// </summary>
    private static void MapMedica(WebApplication app)
    {
        app.MapGet("/api/integrations/medica/context",
            (IntegrationService s, CancellationToken c) =>
                Result(() => s.MedicaContext(c), exactDecimals: true));
        // list binds a MedicaList body and calls MedicaListDocuments.
        app.MapPost("/api/integrations/medica/list",
            (MedicaList i, IntegrationService s, CancellationToken c) =>
                Result(() => s.MedicaListDocuments(i, c), exactDecimals: true));
        // Medica follows the Dalbera Excel convention: refresh passes true and execute passes
        // false.
        app.MapPost("/api/integrations/medica/refresh",
            (MedicaExecute i, IntegrationService s, CancellationToken c) =>
                Result(() => s.MedicaRun(i, true, c), exactDecimals: true));
        // edit calls MedicaEditNumber with a MedicaEdit body.
        app.MapPost("/api/integrations/medica/edit",
            (MedicaEdit i, IntegrationService s, CancellationToken c) =>
                Result(() => s.MedicaEditNumber(i, c), exactDecimals: true));
        // execute binds the same MedicaExecute body as refresh.
        app.MapPost("/api/integrations/medica/execute",
            (MedicaExecute i, IntegrationService s, CancellationToken c) =>
                Result(() => s.MedicaRun(i, false, c), exactDecimals: true));
    }

    /// <summary>
    /// All Nextrack routes go through NextrackResult, which has the same shape as MayaResult but
    /// Nextrack wording.
    /// </summary>
    private static void MapNextrack(WebApplication app)
    {
        app.MapGet("/api/integrations/nextrack/context", ([FromServices] IntegrationService s, CancellationToken ct) => NextrackResult(() => s.NextrackContext(ct)));
        app.MapPost("/api/integrations/nextrack/parameters", (NextrackParameterSave input, [FromServices] IntegrationService s, CancellationToken ct) => NextrackResult(() => s.NextrackSave(input, ct)));
        app.MapPost("/api/integrations/nextrack/list", (NextrackList input, [FromServices] IntegrationService s, CancellationToken ct) => NextrackResult(() => s.NextrackListDocuments(input, ct)));
        app.MapPost("/api/integrations/nextrack/edit", (NextrackEdit input, [FromServices] IntegrationService s, CancellationToken ct) => NextrackResult(() => s.NextrackEdit(input, ct)));
        app.MapPost("/api/integrations/nextrack/execute", (NextrackExecute input, [FromServices] IntegrationService s, CancellationToken ct) => NextrackResult(() => s.NextrackTransfer(input, ct)));
    }

    /// <summary>
    /// Adds 502 and 504 mappings on top of Result for the Nextrack calls. Other exceptions are
    /// handled inside Result.
    /// </summary>
    private static async Task<IResult> NextrackResult(Func<Task<object>> action)
    {
        try
        {
            // The await must stay inside this try for the catches below to see exceptions from the
            // awaited task.
            return await Result(action, exactDecimals: true);
        }
        catch (HttpRequestException)
        {
            return Results.Problem(statusCode: StatusCodes.Status502BadGateway, detail: "Nextrack servisine erişilemedi.");
        }
        catch (TaskCanceledException)
        {
            return Results.Problem(statusCode: StatusCodes.Status504GatewayTimeout, detail: "Nextrack işlemi zaman aşımına uğradı. Listeyi yenileyip kontrol edin.");
        }
    }

    /// <summary>
    /// Every Panorama route goes through PanoramaResult.
    /// </summary>
    private static void MapPanorama(WebApplication app)
    {
        // The parameters route is a GET with no input besides the services.
        app.MapGet("/api/integrations/panorama/parameters", (IntegrationService s, CancellationToken c) => PanoramaResult(() => s.PanoramaParameters(c)));
        // The list and the transfer read the mode, start and end from the query string.
        app.MapGet("/api/integrations/panorama/list", (int source, [AsParameters] PanoramaQuery q, IntegrationService s, CancellationToken c) => PanoramaResult(() => s.PanoramaList(source, q, c)));
        // source and id are not in the route template, so they bind from the query string. Because
        // they are non-nullable ints, they are required, and the request is rejected with 400 when
        // one is missing or not a number.
        app.MapPost("/api/integrations/panorama/transfer", (int source, int id, [AsParameters] PanoramaQuery q, IntegrationService s, CancellationToken c) => PanoramaResult(() => s.PanoramaTransfer(source, id, q, c)));
    }

    /// <summary>
    /// Same shape as MayaResult, with Panorama wording.
    /// </summary>
    private static async Task<IResult> PanoramaResult(Func<Task<object>> action)
    {
        try
        {
            return await Result(action, exactDecimals: true);
        }
        catch (HttpRequestException)
        {
            return Results.Problem(statusCode: StatusCodes.Status502BadGateway, detail: "Panorama servisine erişilemedi.");
        }
        catch (TaskCanceledException)
        {
            return Results.Problem(statusCode: StatusCodes.Status504GatewayTimeout, detail: "Panorama işlemi zaman aşımına uğradı. Listeyi yenileyip kontrol edin.");
        }
    }

    /// <summary>
    /// PDM uses Result's default exactDecimals: false, and follows the preview false / execute true
    /// pattern.
    /// </summary>
    private static void MapPdm(WebApplication app)
    {
        app.MapGet("/api/integrations/pdm/context", ([FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.PdmContext(ct)));
        app.MapGet("/api/integrations/pdm/materials", ([FromQuery] string? search, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.PdmMaterials(search, ct)));
        app.MapPost("/api/integrations/pdm/preview", (PdmImportCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.PdmRun(input, false, ct)));
        // read binds a PdmReadCommand, separate from the import command used by preview and
        // execute.
        app.MapPost("/api/integrations/pdm/read", (PdmReadCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.PdmRead(input, ct)));
        app.MapPost("/api/integrations/pdm/execute", (PdmImportCommand input, [FromServices] IntegrationService s, CancellationToken ct) => Result(() => s.PdmRun(input, true, ct)));
    }

    /// <summary>
    /// Every Pelbetra route goes through PelbetraResult, which adds only the XML mapping.
    /// </summary>
    private static void MapPelbetra(WebApplication app)
    {
        app.MapGet("/api/integrations/pelbetra/context",
            (IntegrationService s, CancellationToken c) => PelbetraResult(() => s.PelbetraContext(c)));
        app.MapPost("/api/integrations/pelbetra/parameters",
            (PelbetraParameterSave i, IntegrationService s, CancellationToken c) => PelbetraResult(() => s.PelbetraSaveParameters(i, c)));
        // select and read bind different body types and call different service methods.
        app.MapPost("/api/integrations/pelbetra/select",
            (PelbetraSelect i, IntegrationService s, CancellationToken c) => PelbetraResult(() => s.PelbetraSelectFile(i, c)));
        app.MapPost("/api/integrations/pelbetra/read",
            (PelbetraRead i, IntegrationService s, CancellationToken c) => PelbetraResult(() => s.PelbetraReadFile(i, c)));
        // edit calls PelbetraEditNumber with a PelbetraEdit body.
        app.MapPost("/api/integrations/pelbetra/edit",
            (PelbetraEdit i, IntegrationService s, CancellationToken c) => PelbetraResult(() => s.PelbetraEditNumber(i, c)));
        // Pelbetra also passes true for refresh and false for execute.
        app.MapPost("/api/integrations/pelbetra/refresh",
            (PelbetraExecute i, IntegrationService s, CancellationToken c) => PelbetraResult(() => s.PelbetraRun(i, true, c)));
        // execute binds the same PelbetraExecute body as refresh.
        app.MapPost("/api/integrations/pelbetra/execute",
            (PelbetraExecute i, IntegrationService s, CancellationToken c) => PelbetraResult(() => s.PelbetraRun(i, false, c)));
    }

    private static async Task<IResult> PelbetraResult(Func<Task<object>> action)
    {
        try
        {
            // Everything except XmlException is handled inside Result, including the 400, 403, 409
            // and 503 cases.
            return await Result(action, exactDecimals: true);
        }
        catch (System.Xml.XmlException)
        {
            // For Pelbetra, invalid XML structure or encoding is reported as a 400 about the input.
            // Koska maps the same exception type to 502.
            return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: "Pelbetra XML yapısı veya kodlaması geçersiz.");
        }
    }

    /// <summary>
    /// SDR has a streaming send and a plain send. Both pass true to SdrRun, and preview passes
    /// false.
    /// </summary>
    private static void MapSdr(WebApplication app)
    {
        // Not wrapped in Result, so Result's exception mappings do not apply here.
        // IntegrationProgressStream.Run hands SdrRun a progress callback p as the extra argument
        // and produces the response itself.
        app.MapPost("/api/integrations/sdr/send-steps",
            (SdrCommand i, IntegrationService s, CancellationToken ct) =>
                IntegrationProgressStream.Run(p => s.SdrRun(i, true, ct, p), ct));
        // The context route uses exact decimal JSON through Result.
        app.MapGet("/api/integrations/sdr/context",
            (IntegrationService s, CancellationToken ct) => Result(() => s.SdrContext(ct), exactDecimals: true));
        // preview calls SdrRun with false and no progress callback.
        app.MapPost("/api/integrations/sdr/preview",
            (SdrCommand i, IntegrationService s, CancellationToken ct) => Result(() => s.SdrRun(i, false, ct), exactDecimals: true));
        // send performs the same run as send-steps but returns a single response at the end
        // instead of streaming steps.
        app.MapPost("/api/integrations/sdr/send",
            (SdrCommand i, IntegrationService s, CancellationToken ct) => Result(() => s.SdrRun(i, true, ct), exactDecimals: true));
    }

    /// <summary>
    /// VisionPlus uses the refresh true / execute false convention, with exact decimal JSON on
    /// every route.
    /// </summary>
    private static void MapVisionPlus(WebApplication app)
    {
        app.MapGet("/api/integrations/visionplus/context",
            (IntegrationService s, CancellationToken c) => Result(() => s.VisionPlusContext(c), exactDecimals: true));
        // list binds a VisionPlusQuery body.
        app.MapPost("/api/integrations/visionplus/list",
            (VisionPlusQuery i, IntegrationService s, CancellationToken c) => Result(() => s.VisionPlusList(i, c), exactDecimals: true));
        // refresh passes true to VisionPlusRun. execute below binds the same body and passes
        // false.
        app.MapPost("/api/integrations/visionplus/refresh",
            (VisionPlusExecute i, IntegrationService s, CancellationToken c) => Result(() => s.VisionPlusRun(i, true, c), exactDecimals: true));
        app.MapPost("/api/integrations/visionplus/execute",
            (VisionPlusExecute i, IntegrationService s, CancellationToken c) => Result(() => s.VisionPlusRun(i, false, c), exactDecimals: true));
        // edit calls VisionPlusEditNumber with a VisionPlusEdit body.
        app.MapPost("/api/integrations/visionplus/edit",
            (VisionPlusEdit i, IntegrationService s, CancellationToken c) => Result(() => s.VisionPlusEditNumber(i, c), exactDecimals: true));
    }

    /// <summary>
    /// The Lantek routes resolve OrderImportService, not IntegrationService. Most use exact
    /// decimals, but the routes that omit the flag fall back to Results.Ok.
    /// </summary>
    private static void MapLantekNew(WebApplication app)
    {
        app.MapGet("/api/integrations/lantek-new/context",
            (OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewContext(ct), exactDecimals: true));
        // folders takes no input beyond the services.
        app.MapGet("/api/integrations/lantek-new/folders",
            (OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewFolders(ct), exactDecimals: true));
        // job is a non-nullable string from the query string, so a request without it is rejected
        // before the service runs.
        app.MapGet("/api/integrations/lantek-new/job",
            (string job, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewLoad(job, ct), exactDecimals: true));
        // Uses default serialization. If the service returns an IResult, such as file content,
        // Result passes it through unchanged.
        app.MapGet("/api/integrations/lantek-new/source-image",
            (string ticket, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewImage(ticket, ct)));
        // preview passes false to LantekNewImport and execute passes true, and both bind the same
        // command body.
        app.MapPost("/api/integrations/lantek-new/preview",
            (LantekNewImportCommand input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewImport(input, false, ct), exactDecimals: true));
        app.MapPost("/api/integrations/lantek-new/execute",
            (LantekNewImportCommand input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewImport(input, true, ct), exactDecimals: true));
        // {target} is any single segment and search is an optional query value. Both reach
        // LantekNewLookup unchanged.
        app.MapGet("/api/integrations/lantek-new/lookup/{target}",
            (string target, [FromQuery] string? search, OrderImportService s, CancellationToken ct) =>
                Result(() => s.LantekNewLookup(target, search, ct), exactDecimals: true));
        // department is a required query value.
        app.MapGet("/api/integrations/lantek-new/editor/numbers",
            (string department, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewEditorNumbers(department, ct), exactDecimals: true));
        // The precision GET and POST and the term POST use default serialization rather than exact
        // decimals.
        app.MapGet("/api/integrations/lantek-new/editor/precision",
            (OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewPrecision(ct)));
        // term binds a LantekNewTermChange body.
        app.MapPost("/api/integrations/lantek-new/editor/term",
            (LantekNewTermChange input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewTerm(input, ct)));
        app.MapPost("/api/integrations/lantek-new/editor/precision",
            (LantekNewPrecisionChange input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewSavePrecision(input, ct)));
        // The :int constraint keeps the literal editor/numbers and editor/precision routes from
        // being taken as ids.
        app.MapGet("/api/integrations/lantek-new/editor/{id:int}",
            (int id, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewEditorOpen(id, ct), exactDecimals: true));
        // The editor preview passes true to LantekNewEditorSave and save passes false. This is the
        // reverse of the import preview and execute flag above.
        app.MapPost("/api/integrations/lantek-new/editor/{id:int}/preview",
            (int id, LantekNewEditorSave input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewEditorSave(id, input, true, ct), exactDecimals: true));
        app.MapPost("/api/integrations/lantek-new/editor/{id:int}/save",
            (int id, LantekNewEditorSave input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewEditorSave(id, input, false, ct), exactDecimals: true));
        // calculate binds a LantekNewCalculationCommand for the editor id in the route.
        app.MapPost("/api/integrations/lantek-new/editor/{id:int}/calculate",
            (int id, LantekNewCalculationCommand input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewEditorCalculate(id, input, ct), exactDecimals: true));
        // material binds a LantekNewMaterialChoice for the editor id in the route.
        app.MapPost("/api/integrations/lantek-new/editor/{id:int}/material",
            (int id, LantekNewMaterialChoice input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewEditorMaterial(id, input, ct), exactDecimals: true));
        // delete-line binds a LantekNewLineDelete for the editor id in the route.
        app.MapPost("/api/integrations/lantek-new/editor/{id:int}/delete-line",
            (int id, LantekNewLineDelete input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewEditorDeleteLine(id, input, ct), exactDecimals: true));
        // Both path values must be integers. image comes from the query string as a required bool.
        app.MapGet("/api/integrations/lantek-new/editor/{id:int}/files/{file:int}",
            (int id, int file, bool image, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewEditorFile(id, file, image, ct), exactDecimals: true));
        // Changes to an editor's files go to LantekNewEditorFileChange with a LantekNewFileCommand
        // body.
        app.MapPost("/api/integrations/lantek-new/editor/{id:int}/files",
            (int id, LantekNewFileCommand input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekNewEditorFileChange(id, input, ct), exactDecimals: true));
        // The settings calls pass the token first and the key "lantek-new" second, so the shared
        // Lantek settings methods work on this integration's entry.
        app.MapGet("/api/integrations/lantek-new/settings",
            (OrderImportService s, CancellationToken ct) => Result(() => s.LantekSettings(ct, "lantek-new")));
        // Saving settings uses the same "lantek-new" key as loading them.
        app.MapPost("/api/integrations/lantek-new/settings",
            (LantekSettingsCommand input, OrderImportService s, CancellationToken ct) => Result(() => s.LantekSaveSettings(input, ct, "lantek-new")));
        // The connection test uses the same key, so it checks the settings stored under
        // "lantek-new".
        app.MapPost("/api/integrations/lantek-new/test",
            (OrderImportService s, CancellationToken ct) => Result(() => s.LantekTestConnection(ct, "lantek-new")));
    }
}

/*
 * Serves the salesperson tracking screen: an options call returns the salesperson list, the
 * tracking entry from a JSON catalog and the map frame settings, and a read call loads visit data
 * for a date range and summarises it. Both calls pass the same gate first, a "26-3-3" read check
 * plus a Professional-edition check that demo sessions skip. Demo sessions never open the company
 * database but still get the catalog entry and an empty, summarised result.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record CrmTrackingQuery(DateTime From, DateTime To, int SalespersonId = 0);

sealed class CrmTrackingService
{
    readonly FormMenu menu; readonly CrmAccess access; readonly ErpDatabaseSettings settings; readonly IWebHostEnvironment environment; readonly IErpEditionLicense edition;
    public CrmTrackingService(FormMenu menu, CrmAccess access, ErpDatabaseSettings settings, IConfiguration configuration, IWebHostEnvironment environment, IErpEditionLicense edition)
    { this.menu = menu; this.access = access; this.settings = settings; this.environment = environment; this.edition = edition; }
    /// <summary>
    /// Fails with 403 when the edition is not Professional, unless the session is a demo.
    /// </summary>
    async Task Demand(CancellationToken cancellationToken) { await access.Demand("26-3-3", "Oku", cancellationToken); if (!access.Demo && !edition.Professional()) throw new CardRuleException("Satış Tems(Plasiyer) İzleme Professional sürüm gerektirir.", 403); }
    internal async Task<object> Options(string frameOrigin, CancellationToken cancellationToken, Func<string>? resolveFrame = null)
    {
        await Demand(cancellationToken);
        var people = new List<Dictionary<string, object?>>();
        if (!access.Demo)
        {
            using var connection = menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(cancellationToken);
            people = await SqlRowReader.Read(connection, null, "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu", settings.CommandTimeoutSeconds, cancellationToken, ("@company", menu.SirketNo));
        }
        // The catalog file is read from the content root on every call.
        var catalog = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(environment.ContentRootPath, "Configuration", "crm-catalog.json"), cancellationToken));
        using (catalog)
        {
            var frame = access.Demo ? string.Empty : await ErpMapCompanySettings.Read(menu, settings, cancellationToken);
            // With no frame configured the origin is empty. Otherwise resolveFrame wins when
            // given, and the passed frameOrigin is kept only when it is null.
            frameOrigin = frame.Length == 0 ? "" : resolveFrame?.Invoke() ?? frameOrigin;
            return new
            {
                people,
                def = catalog.RootElement.GetProperty("catalog").EnumerateArray().Single(m => m.GetProperty("kind").GetString() == "tracking").Clone(),
                frame,
                mapEnabled = frame.Length > 0,
                frameOrigin,
                demo = access.Demo
            };
        }
    }
    internal async Task<object> Read(CrmTrackingQuery query, CancellationToken cancellationToken)
    {
        await Demand(cancellationToken);
        // Rejects a From day after the To day, a From year before 1753, a To day of
        // DateTime.MaxValue's date and a negative salesperson id.
        if (query.From.Date > query.To.Date || query.From.Year < 1753 || query.To.Date >= DateTime.MaxValue.Date || query.SalespersonId < 0) throw new ArgumentException("Tarih aralığı veya Satış Tems(Plasiyer) seçimi geçersiz.");
        var from = query.From.Date;
        // Widens the range to whole days: a To of 14:30 on some day becomes 23:59:59 of that day,
        // and From's time of day is dropped.
        var to = query.To.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
        var data = new Allevik.Platform.Application.CrmTrackingData();
        var warnings = new List<string>();
        if (!access.Demo)
        {
            var readAccess = await access.Customers(cancellationToken);
            using var connection = menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(cancellationToken);
            (data, warnings) = await new CrmTrackingStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds, readAccess).Read(from, to, query.SalespersonId, cancellationToken);
        }
        // Also runs for demo sessions on the empty data object. A null company number is passed as
        // an empty string.
        var items = new CrmTrackingRules(data, menu.SirketNo ?? "").KayitlariTopla(from, to, query.SalespersonId);
        // count is every row, the two GPS counts split rows by KonumVar and always add up to
        // count, and sapma counts rows whose SapmaMetre has a value.
        return new { items, warnings, sum = new { count = items.Count, gpsVar = items.Count(r => r.KonumVar), gpsYok = items.Count(r => !r.KonumVar), sapma = items.Count(r => r.SapmaMetre.HasValue) }, demo = access.Demo };
    }
}

/*
 * Serves two POST endpoints for a customer collection or payment simulation. The load endpoint
 * reads the selected customer accounts and their open movements from the company database. The
 * calculate endpoint passes its request to CustomerSimulationRules.Calculate.
 * CustomerSimulationService checks demo mode and the logged-in user's flags, then hands
 * CustomerSimulationStore a per-customer access predicate, an optional department list and a
 * hidden-document flag. The store does all of its reads inside one serializable transaction, and
 * Run turns the known exceptions into problem responses so that no partial result is returned.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
/// <summary>
/// Links the menu's login and permission state to the store; the load endpoint receives it as a
/// handler parameter.
/// </summary>
sealed class CustomerSimulationService
{
    private readonly FormMenu _menu;
    private readonly ErpDatabaseSettings _settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    public CustomerSimulationService(FormMenu menu, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _menu = menu; _settings = settings; _configuration = config;
    }
    /// <summary>
    /// Refuses with 409 when settings are not configured or Platform:ForceDemo is true, so real
    /// data is never read in that mode. Access rights are loaded first, then the user's row is read
    /// from the system database; a missing row is denied.
    /// </summary>
    internal async Task<object> Load(CustomerSimulationLoad input, CancellationToken ct)
    {
        if (!_settings.Configured || _configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda gerçek cari simülasyonu okunmaz.", 409);
        var access = await _menu.CariYetkileriniYukleAsync(ct);
        var login = _menu.AktifKullanici;
        using var connection = _menu.SistemBaglantisiOlustur(); await connection.OpenAsync(ct);
        var user = await SqlRowReader.Read(connection, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", login.Id));
        var userRow = user.SingleOrDefault();
        if (userRow is null) throw new ErpAccessDeniedException();
        // Only a boolean true blocks a non-admin; a DBNull or any other value in the column lets
        // the user through.
        if (!login.Admin && userRow["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool closed && closed) throw new ErpAccessDeniedException();
        using var work = _menu.SirketBaglantisiOlustur(); await work.OpenAsync(ct);
        return await new CustomerSimulationStore(work, _menu.SirketNo, _settings.CommandTimeoutSeconds).Load(input, row =>
        {
            // Restricted users need the customer's YetkiKodu and BolumKodu to be empty or in their
            // granted sets, and its Turu (null read as 0) must not be hidden. Unrestricted users
            // pass every customer and get a null department list, which turns off the store's
            // per-movement department check.
            if (!access.Unrestricted) {
                    if (!string.IsNullOrEmpty(Convert.ToString(row["YetkiKodu"])) && !access.Codes.Contains(Convert.ToString(row["YetkiKodu"]))) return false;
                    if (!string.IsNullOrEmpty(Convert.ToString(row["BolumKodu"])) && !access.Departments.Contains(Convert.ToString(row["BolumKodu"]))) return false;
                    return !access.HiddenTypes.Contains(Convert.ToInt16(row["Turu"]??0));
                }
            return true;
        }, access.Unrestricted ? null : access.Departments.ToArray(), login.Admin || (userRow["GizliBelgeKullanimi"] is bool secret && secret), ct);
    }
}
static class CustomerSimulationEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/customer-simulation/load", async (CustomerSimulationLoad input, CustomerSimulationService s, CancellationToken ct) => await Run(() => s.Load(input, ct)));
        // Calculate uses no database; its result is wrapped in a task only so it shares Run's
        // error mapping.
        app.MapPost("/api/customer-simulation/calculate", async (CustomerSimulationRequest input) => await Run(() => Task.FromResult<object>(CustomerSimulationRules.Calculate(input))));
    }
    /// <summary>
    /// Exceptions not caught here propagate unchanged; a SQL failure becomes 503 instead of a
    /// partial calculation.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException x) { return Results.Problem(title: x.Message, statusCode: x.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Cari simülasyonu veya tutarsal alanlar için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException) { return Results.Problem(title: "Simülasyon hareketleri okunamadı; kısmi hesap üretilmedi.", statusCode: 503); }
    }
}
/// <summary>
/// Collection true uses each movement's Borc as its total, false its Alacak; AddedCustomerId must
/// be one of CustomerIds.
/// </summary>
internal sealed record CustomerSimulationLoad(int[] CustomerIds, bool Collection = true, int? AddedCustomerId = null);
sealed class CustomerSimulationStore(SqlConnection connection, string company, int timeout)
{
    internal async Task<object> Load(CustomerSimulationLoad input, Func<Dictionary<string, object?>, bool> allowed, IReadOnlyCollection<string>? departments, bool hidden, CancellationToken ct)
    {
        // Ids must number 1 to 500, all positive and distinct; for example [3,3] fails because
        // Distinct leaves one entry for two ids.
        if (input.CustomerIds is null || input.CustomerIds.Length is < 1 or > 500 || input.CustomerIds.Any(i => i <= 0) || input.CustomerIds.Distinct().Count() != input.CustomerIds.Length) throw new CardRuleException("1–500 farklı cari seçin.");
        if (input.AddedCustomerId is { } added && !input.CustomerIds.Contains(added)) throw new CardRuleException("Eklenecek cari seçime dahil değil.");
        // The transaction is committed only after every check passes; disposing it uncommitted in
        // the finally block rolls it back.
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var customers = new List<object>();
            // Customers are read in ascending id order. Any id missing from this company, or
            // refused by the predicate, aborts the whole load as access denied.
            foreach (var id in input.CustomerIds.Order())
            {
                var rows = await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", timeout, ct, ("@id", id), ("@company", company));
                var row = rows.SingleOrDefault(); if (row is null || !allowed(row)) throw new ErpAccessDeniedException();
                if (id == input.AddedCustomerId && Convert.ToInt16(row["Turu"]??0) == 90) throw new CardRuleException("Arşivdeki cari hesap yeni işlemde kullanılamaz.");
                customers.Add(new { Id = id, Kodu = row["Kodu"], Adi = row["Adi"] });
            }
            // Each id gets its own parameter, so the IN list holds only parameter names; for ids
            // [7,9] keys is "@id0,@id1".
            var parameters = input.CustomerIds.Select((id,index)=>(("@id"+index), (object)id)).Prepend(("@company", (object)company)).ToArray();
            var keys = string.Join(',', input.CustomerIds.Select((_,index)=>"@id"+index));
            // TOP(50001) reads one row past the limit, so exceeding 50,000 is detected and
            // rejected rather than silently cut off. Rows come ordered by due date, then ID.
            var hareketler = await SqlRowReader.Read(connection, tx, $"SELECT TOP(50001) h.ID,h.Tarih,h.No,h.Turu,CONVERT(varchar,h.Aciklama) Aciklama,h.Vade,h.Borc,h.Alacak,h.AcikTutar,h.BolumKodu,h.GizliBelge,c.Kodu\r\nFROM dbo.CariHareketleri h JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu\r\nWHERE h.SirketKodu=@company AND h.GirisCikisKodu<>0 AND h.CariId IN({keys}) ORDER BY h.Vade,h.ID", timeout, ct, parameters);
            if (hareketler.Count > 50000) throw new CardRuleException("Simülasyon 50.000 hareket sınırını aşıyor; kısmi hesap üretilmedi.", 409);
            var balance = 0m; var result = new List<CustomerSimulationRow>();
            foreach (var row in hareketler)
            {
                // A movement in a department the user lacks, or a hidden document the user may not
                // see, rejects the whole load with 403, because a balance built from a subset
                // would be wrong.
                var dept = Convert.ToString(row["BolumKodu"])??""; if (departments is not null && dept != "" && !departments.Contains(dept)) throw new CardRuleException("Seçili cari hareketlerinin tamamına erişilemiyor. Kısmi bakiye üzerinden simülasyon üretilemez.", 403);
                if (!hidden && row["GizliBelge"] is bool secret && secret) throw new CardRuleException("Seçili cari hareketlerinin tamamına erişilemiyor. Kısmi bakiye üzerinden simülasyon üretilemez.", 403);
                // The balance covers every fetched movement, including those skipped below; a row
                // with either amount null adds nothing.
                if (row["Borc"] is not null && row["Alacak"] is not null) balance += Convert.ToDecimal(row["Borc"]) - Convert.ToDecimal(row["Alacak"]);
                var open = Convert.ToDecimal(row["AcikTutar"]??0); var total = Convert.ToDecimal(row[input.Collection ? "Borc":"Alacak"]??0);
                // Rows whose total or open amount is zero or less are skipped. For example, a
                // collection with Borc 100 and AcikTutar 40 is kept with open amount "40".
                if (total <= 0 || open <= 0) continue; var source = CustomerSimulationSourceName(Convert.ToInt32(row["Turu"]??0)) + " " + Convert.ToString(row["Aciklama"]);
                // The open amount is formatted with the invariant culture, so its decimal
                // separator does not depend on the server locale.
                result.Add(new CustomerSimulationRow(Convert.ToInt32(row["ID"]), row["Tarih"] as DateTime?, Convert.ToString(row["No"])??"", source, row["Vade"] as DateTime?, open.ToString(System.Globalization.CultureInfo.InvariantCulture), Convert.ToString(row["Kodu"])??"", false, "0", null, 0));
            }
            // A collection needs a balance of zero or above and a payment zero or below; a balance
            // of -250, for example, rejects a collection.
            if (input.Collection && balance < 0) throw new CardRuleException("Cari hesap bakiyesi tahsilat için uygun değil; alacaklı hesap.");
            if (!input.Collection && balance > 0) throw new CardRuleException("Cari hesap bakiyesi ödeme için uygun değil; borçlu hesap.");
            await tx.CommitAsync(ct); return new { Customers = customers, Rows = result, RawBalance = balance };
        }
        finally { tx.Dispose(); }
    }
    /// <summary>
    /// Builds the prefix of each row's source text; an unlisted code gives an empty name, which
    /// leaves a leading space before the description.
    /// </summary>
    private static string CustomerSimulationSourceName(int type) => type switch
    {
        1=>"Nakit Tahsilat",6=>"Cari Alacak Fişi",11=>"Kredi Kartı İle Ödeme",62=>"Çek Çıkış Bordrosu (Borç Çeki)",63=>"Çek İade Bordrosu Müşteri Çeki İşlem",65=>"Senet Giriş Bordrosu (Müşteri Senedi",66=>"Senet Çıkış Bordrosu (Borç Senedi)",71=>"Gelen Havale",72=>"Gelen Eft",73=>"Gönderilen Havale",74=>"Gönderilen Eft",85=>"Kur Farkı Fişi",90=>"Devirden Giriş Fişi",91=>"Virman Fişi",
        2=>"Kredi Kartı Tahsilatı",10=>"Nakit Cari Hesap Ödemesi",61=>"Çek Giriş Bordrosu (Müşteri Çeki)",28=>"Satış Faturası",23=>"İade Faturası",29=>"Verilen Hizmet Faturası",24=>"Alınan Hizmet Faturası",21=>"Mal Alım Faturası",26=>"Alım İade",_=>""
    };
}

/*
 * Serves `GET /api/customer-lifecycle/{customerId}` by passing the request to
 * `CustomerLifecycleService.Read`. `Read` checks the id and configuration, loads the menu,
 * resolves the caller's customer access, and decides from the system database whether monetary
 * data may be shown. It then opens the company connection and hands the work to the store along
 * with today's date in Turkey time. The endpoint turns each known exception type into an HTTP
 * status. `CustomerLifecycleNames` maps movement type codes to display text.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Any code not listed maps to "Geçersiz Tür"; the arms are distinct constants, so their order does
/// not matter.
/// </summary>
internal static class CustomerLifecycleNames
{
    internal static string Name(int type)
    {
        return type switch
        {
            1 => "Nakit Tahsilat İşlendi",
            2 => "Kredi Kartı Tahsilatı Alındı",
            3 => "Çek Tahsilat Bordrosu İşlendi",
            4 => "Senet Tahsilatı Alındı",
            5 => "Yemek Çeki Tahsilatı İşlendi",
            6 => "Cari Alacak Fişi Düzenlendi",
            10 => "Nakit Cari Hesap Ödemesi Yapıldı",
            11 => "Kredi Kartı İle Ödeme Yapıldı",
            12 => "Çek İle Ödeme Yapıldı",
            13 => "Senet İle Ödeme Yapıldı",
            15 => "Yemek Çeki İle Ödeme (Bozdurma) Yapıldı",
            16 => "Cari Borç Fişi Düzenlendi",
            38 => "Dekont Hareketi İşlendi",
            39 => "Kooperatif Tahsilatı Alındı",
            40 => "İstasyon Veresiye Fişi Düzenlendi",
            85 => "Kur Farkı Fişi Düzenlendi",
            86 => "Kur Farkı Faturası Alış İşlendi",
            87 => "Kur Farkı Faturası Satış İşlendi",
            90 => "Devirden Giriş Fişi Düzenlendi",
            91 => "Virman Fişi Düzenlendi",
            21 => "Alım Faturası Kaydedildi",
            23 => "Toptan Satış İade Faturası Düzenlendi",
            24 => "Alınan Hizmet Faturası Kaydedildi",
            26 => "Alım İade Faturası Düzenlendi",
            27 => "Perakende Satış Fişi İşlendi",
            28 => "Toptan Satış Faturası Düzenlendi",
            29 => "Verilen Hizmet Faturası Kaydedildi",
            48 => "Satış İrsaliyesi Ödemeli İşlendi",
            49 => "Veresiye İrsaliyesi Fişi Ödemeli İşlendi",
            71 => "Gelen Havale Alındı",
            72 => "Gelen EFT Alındı",
            73 => "Gönderilen Havale Yapıldı",
            74 => "Gönderilen EFT Yapıldı",
            75 => "DBS Hesaba Geçme (Fatura Tahsilatı) İşlendi",
            76 => "DBS Ödeme Çıkış (Fatura Ödemesi) Yapıldı",
            60 => "Senet İade Bordrosu Ciro Çeki İşlendi",
            61 => "Çek Giriş Bordrosu İşlendi",
            62 => "Çek Çıkış Bordrosu İşlendi",
            63 => "Çek İade Bordrosu Müşteri Çeki İşlendi",
            64 => "Çek İade Bordrosu Borç Çeki İşlendi",
            65 => "Senet Giriş Bordrosu İşlendi",
            66 => "Senet Çıkış Bordrosu İşlendi",
            67 => "Senet İade-Protesto Bordrosu Müşteri Senedi İşlendi",
            68 => "Senet İade Bordrosu Borç Senedi İşlendi",
            69 => "Çek İade Bordrosu Ciro Çeki İşlendi",
            41 => "Demirbaş Alım Faturası Kaydedildi",
            45 => "Demirbaş Satış Faturası Düzenlendi",
            318 => "Tedavi Hizmeti Borcu Kaydedildi",
            261 => "Sözleşme Kaydı Düzenlendi",
            262 => "Sözleşme Alacakları Kaydedildi",
            300 => "Sipariş Verildi",
            301 => "Sipariş Alındı",
            302 => "Teklif Verildi",
            303 => "Teklif Alındı",
            304 => "Mobil Ziyaret Yapıldı",
            305 => "Telefon Görüşmesi Yapıldı",
            306 => "CRM Müşteri Görüşmesi Yapıldı",
            307 => "Destek Talebi Kaydedildi",
            308 => "Verilen Borç Çekinin Vadesi Geldi",
            309 => "Verilen Borç Senedinin Vadesi Geldi",
            310 => "Cari Görüşme/Toplantı/Ziyaret Yapıldı",
            311 => "Ödeme Aksiyonu Bu Tarihe Planlandı",
            312 => "Tahsilat Aksiyonu Bu Tarihe Planlandı",
            _ => "Geçersiz Tür"
        };
    }
}

/// <summary>
/// Gathers the menu, identity, database settings and configuration needed to authorize a read
/// before querying company data.
/// </summary>
internal sealed class CustomerLifecycleService
{
    public CustomerLifecycleService(FormMenu menu, ErpIdentityService identities,
        ErpDatabaseSettings settings, IConfiguration configuration)
    {
        _menu = menu;
        _identities = identities;
        _settings = settings;
        _configuration = configuration;
    }

    /// <summary>
    /// Checks run in order: invalid id (400), missing setup or demo mode (409), then access limits
    /// (403), so no database is touched for a bad id.
    /// </summary>
    internal async Task<object> Read(int customerId, CancellationToken ct)
    {
        if (customerId <= 0)
        {
            throw new ArgumentException("Cari hesap tarihçek için bir cari seçin.");
        }

        // Refuses with status 409 whenever the database is not configured or `Platform:ForceDemo`
        // is true, so no sample data is ever produced.
        if (!_settings.Configured || _configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException(
                "Cari hesap tarihçe gerçek şirket bağlantısı gerektirir; örnek mali veri üretilmez.",
                409);
        }

        // The menu must be loaded before the active user and company number are read from it.
        await _menu.YukleAsync(ct);
        CustomerAccess access = await _identities.CustomersAsync(_menu.AktifKullanici,
            _menu.SirketNo, ct, "4-1-1");
        // More than 500 codes or more than 500 departments is treated as access denied.
        if (access.Codes.Count > 500 || access.Departments.Count > 500)
        {
            throw new ErpAccessDeniedException();
        }

        using SqlConnection system = _menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        List<Dictionary<string, object?>> user = await SqlRowReader.Read(system, null,
            "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden " +
            "FROM dbo.Kullanicilar WHERE ID=@id", _settings.CommandTimeoutSeconds, ct,
            ("@id", _menu.AktifKullanici.Id));
        // Admins always see money. Otherwise exactly one user row is needed whose `hidden` value
        // is not `true`, so null or false allow money, while zero rows or `true` deny it.
        bool money = _menu.AktifKullanici.Admin || (user.Count == 1 &&
            user[0].GetValueOrDefault("hidden") is not true);
        using SqlConnection connection = _menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        CustomerLifecycleStore store = new(connection, _menu.SirketNo, _settings.CommandTimeoutSeconds);
        // "Today" is the current date in the Turkey Standard Time zone, with the time part
        // dropped.
        return await store.Read(customerId, access, money,
            TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,
                "Turkey Standard Time").Date, ct);
    }

    private readonly FormMenu _menu;

    private readonly ErpIdentityService _identities;

    private readonly ErpDatabaseSettings _settings;

    private readonly IConfiguration _configuration;
}

internal static class CustomerLifecycleEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-lifecycle/{customerId:int}", async (
            int customerId, CustomerLifecycleService service,
            HttpContext context, ILogger<CustomerLifecycleService> logger, CancellationToken ct) =>
        {
            // Each catch maps one failure kind to a status; exceptions of any other type are not
            // caught here.
            try
            {
                return Results.Ok(await service.Read(customerId, ct));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
            catch (CardRuleException exception)
            {
                // The status comes from the exception, for example 409 for the demo-mode refusal.
                return Results.Problem(statusCode: exception.Status,
                    detail: exception.Message);
            }
            catch (ErpAccessDeniedException)
            {
                return Results.Problem(statusCode: 403,
                    detail: "Cari hesap okuma yetkiniz veya seçili cariye erişiminiz bulunmuyor.");
            }
            catch (CompanySelectionRequiredException)
            {
                return Results.Problem(statusCode: 409, detail: "Önce şirket seçin.");
            }
            catch (SqlException exception)
            {
                // Logs the SQL error number, customer, user claim, session company and trace id,
                // and nothing from the query text.
                logger.LogError(
                    "Web App müşteri inceleme sorgusu başarısız. " +
                    "SqlNumber {SqlNumber}, CustomerId {CustomerId}, " +
                    "UserId {UserId}, CompanyId {CompanyId}, TraceId {TraceId}",
                    exception.Number, customerId, context.User.FindFirst("erpUserId")?.Value,
                    context.Session.GetString("CompanyId"), context.TraceIdentifier);
                // SQL Server errors 207 (invalid column) and 208 (invalid object) ask for a
                // database update. Other SQL errors report their number, and the trace id is
                // returned so the response can be matched to the log entry.
                return Results.Problem(statusCode: 503,
                    detail: exception.Number is 207 or 208
                        ? "Veritabanı güncelleme çalıştırınız."
                        : $"Cari hesap tarihçe verileri okunamadı (SQL {exception.Number}).",
                    extensions: new Dictionary<string, object?>
                        { ["traceId"] = context.TraceIdentifier });
            }
        });
    }
}

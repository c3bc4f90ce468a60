/*
 * Starts the platform server in one of two modes: an updater command that runs and exits, or an
 * ASP.NET Core web host. In host mode it binds configuration objects, registers named and typed
 * HttpClients with their own timeouts, buffer caps and redirect rules, and then registers the
 * scoped and singleton services the endpoints resolve. It then builds a middleware chain whose
 * order matters: response headers, public-IP proof, update maintenance gate, static files, mail
 * outbox scope, session, logging scope with API audit, database error handling, the authentication
 * gate, license and seat checks, and the session lock. Auth, navigation and customer-card routes
 * are mapped inline, and each module's own Map method adds the rest. The demoMode, directErpLogin,
 * accessKeyHash, databaseSettings, membershipConfiguration and navigation values are read once at
 * startup and captured by the closures that use them.
 */
using System.Reflection;
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
using Allevik.Platform.Server;

internal class Program
{
    /// <summary>
    /// Any argument carrying the updater prefix takes the first branch and no web host is built.
    /// Otherwise the method configures, builds and runs the host, and it returns only when the host
    /// shuts down.
    /// </summary>
    private static async Task Main(string[] args)
    {
        // The updater's commands (tick, migrate, recover) run without the web host.
        if (args.Any(arg => arg.StartsWith("--automatic-update-", StringComparison.Ordinal)))
        { var updateConfig = AutomaticUpdateConfiguration.Load(args); Environment.ExitCode = await AutomaticUpdateCommand.Run(args, updateConfig, updateConfig.GetSection("Database").Get<ErpDatabaseSettings>() ?? new ErpDatabaseSettings()); return; }
        // Reached only when no argument starts with the updater prefix; from here on, the process
        // serves HTTP until RunAsync completes at the end of Main.
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        // Defaults to false. When true, the demo IERPService and customer reader are registered,
        // the authentication gate for /api is skipped, ERP login answers 409, and several
        // endpoints return fixed demo answers without touching SQL.
        bool demoMode = builder.Configuration.GetValue("DemoMode", false);
        // IncludeScopes makes the per-request dictionary scope pushed further down (UserId,
        // UserName, CompanyId, TraceId) appear in every JSON log line written while that scope is
        // open.
        builder.Logging.AddJsonConsole(options => options.IncludeScopes = true);
        builder.Services.Configure<JsonPackageSettings>(builder.Configuration.GetSection("JsonPackage"));
        builder.Services.Configure<ErpDatabaseSettings>(builder.Configuration.GetSection("Database"));
        // The Database section is bound twice: once as options through Configure, and once as this
        // concrete instance. The instance is registered and captured by the license middleware and
        // by /api/auth/me through its Configured flag. A missing section yields a default
        // instance, not null.
        ErpDatabaseSettings databaseSettings = builder.Configuration
            .GetSection("Database").Get<ErpDatabaseSettings>() ?? new ErpDatabaseSettings();
        builder.Services.AddSingleton(databaseSettings);
        // Runs before the TryAdd registrations further down. TryAdd skips a service type that is
        // already registered, so anything this call registers for FirstInstallCatalog,
        // CompanyDefinitionCatalog or CompanyDefaultsProvisioner takes precedence.
        MembershipConfiguration membershipConfiguration = MembershipBootstrap.Configure(builder);
        builder.Services.AddSingleton(membershipConfiguration);
        // When true, erp-login does not require an earlier local-access grant. It also signs the
        // caller out of the cookie instead of signing in the local admin identity.
        bool directErpLogin = builder.Configuration.GetValue("Authentication:DirectErpLogin", false);
        // Only the SHA-256 digest of the key is kept. Both sides are hashed, so login compares two
        // 32-byte buffers. When the variable is unset or empty, accessKeyHash is null:
        // /api/auth/login then answers 503, and the session endpoint reports accessKeyRequired as
        // false.
        string accessKey = Environment.GetEnvironmentVariable("ALLEVIK_PLATFORM_ACCESS_KEY");
        byte[] accessKeyHash = string.IsNullOrEmpty(accessKey)
            ? null
            : System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(accessKey));
        builder.Services.Configure<ImageImportSettings>(builder.Configuration.GetSection("ImageImport"));
        builder.Services.Configure<ProductResourceSettings>(
            builder.Configuration.GetSection(ProductResourceSettings.SectionName));
        // The directory is trimmed of whitespace, then of surrounding double quotes, then of
        // trailing separators, so a quoted value ending in a backslash becomes a bare path. A
        // missing value stays null. RetentionDays falls back to 1825 when the key is missing or
        // does not parse as an integer.
        SpecialActivityLogSettings specialActivityLogSettings = new()
        {
            Directory = builder.Configuration["SpecialActivityLog:Directory"]
                ?.Trim().Trim('"').TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            RetentionDays = int.TryParse(builder.Configuration["SpecialActivityLog:RetentionDays"],
                out int retentionDays) ? retentionDays : 1825
        };
        builder.Services.AddSingleton(specialActivityLogSettings);
        // NormalizedTransports is applied to the bound settings, or to defaults when the section
        // is missing, before registration. Every consumer therefore receives the normalized
        // instance.
        RetailAgentSettings retailAgentSettings = (builder.Configuration
                .GetSection("RetailAgent").Get<RetailAgentSettings>() ?? new RetailAgentSettings())
            .NormalizedTransports();
        builder.Services.AddSingleton(retailAgentSettings);
        // This HttpClient is created directly, outside IHttpClientFactory, and lives as long as
        // the process. Its timeout comes from SerialTimeoutSeconds. Buffering a response larger
        // than 32768 bytes fails with HttpRequestException.
        RetailAgentSerialService retailAgentSerials = new(new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(retailAgentSettings.SerialTimeoutSeconds),
            MaxResponseContentBufferSize = 32768
        });
        builder.Services.AddSingleton(retailAgentSerials);

        // The ERP service implementation is chosen once at startup and cannot change without a
        // restart.
        if (demoMode)
            builder.Services.AddSingleton<IERPService, DemoERPService>();
        else
            builder.Services.AddSingleton<IERPService, SqlERPService>();

        // Loads navigation.xml from ContentRoot/Configuration. A non-null message from
        // TamperedAssetMessage throws a LicenseException before the host is built, so the server
        // never starts listening.
        NavigationCatalog navigation = NavigationCatalog.Load(Path.Combine(
            builder.Environment.ContentRootPath, "Configuration", "navigation.xml"));
        string assetProtection = navigation.TamperedAssetMessage(builder.Environment.WebRootPath);
        if (assetProtection != null)
            throw new System.ComponentModel.LicenseException(typeof(Program), null, assetProtection);
        builder.Services.AddSingleton(navigation);
        builder.Services.AddSingleton<WebMapFrameHost>();
        // The configured service address is trimmed of whitespace and quotes. The resulting
        // Authority is later appended to the Content-Security-Policy on every response.
        builder.Services.AddSingleton(
            new WebPublicIpProof(builder.Configuration["PublicIpService"]?.Trim().Trim('"')));
        // Forwards IWebSessionAccess to the scoped WebLoginSecurity registration, so within one
        // request both names resolve to the same instance. The IErpEditionLicense,
        // IReportSnapshotSource and IMailDeliveryAudit registrations below work the same way.
        builder.Services.AddScoped<IWebSessionAccess>(sp => sp.GetRequiredService<WebLoginSecurity>());
        // Both typed clients get a 5-second timeout, no automatic redirects and no proxy. The
        // runtime-updates client refuses to buffer responses larger than 128 bytes.
        builder.Services.AddHttpClient<WebValsaFenGatewayApproval>(c =>
        {
            c.Timeout = TimeSpan.FromSeconds(5);
            c.MaxResponseContentBufferSize = 8192;
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            { AllowAutoRedirect = false, UseProxy = false });
        builder.Services.AddHttpClient<WebRuntimeUpdates>(c =>
        {
            c.Timeout = TimeSpan.FromSeconds(5);
            c.MaxResponseContentBufferSize = 128;
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            { AllowAutoRedirect = false, UseProxy = false });
        // The two license clients allow 30 seconds and 32 KB responses and disable redirects.
        // Unlike the 5-second clients above, they do not turn off the proxy.
        builder.Services.AddHttpClient("ServerReleaseLicense", c =>
        {
            c.Timeout = TimeSpan.FromSeconds(30);
            c.MaxResponseContentBufferSize = 32768;
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        builder.Services.AddHttpClient(
            H77AkilliRuhsat.ClientName,
            c =>
            {
                c.Timeout = TimeSpan.FromSeconds(30);
                c.MaxResponseContentBufferSize = 32768;
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                { AllowAutoRedirect = false });
        // Created lazily on first resolve, because the content root is only available from
        // IWebHostEnvironment once the container is built.
        builder.Services.AddSingleton(sp =>
            new OrderSourceRules(Path.Combine(
                sp.GetRequiredService<IWebHostEnvironment>().ContentRootPath,
                "Configuration")));
        // Allows up to 90 seconds. No buffer cap is set, so the library default applies.
        builder.Services.AddHttpClient("ValsaFenMarketplace", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(90);
        });
        builder.Services.AddHttpClient(WebHostMetrics.ClientName, client =>
        {
            client.Timeout = TimeSpan.FromSeconds(20);
            client.MaxResponseContentBufferSize = 2_000_000;
        });
        builder.Services.AddSingleton<IHksRemote>(a => new HksSoapClient(null));
        // Queue files live under ContentRoot/App_Data/RetailAgent. The instance is created on
        // first resolve, like OrderSourceRules.
        builder.Services.AddSingleton(sp => new RetailAgentQueue(
            Path.Combine(sp.GetRequiredService<IWebHostEnvironment>().ContentRootPath,
                "App_Data", "RetailAgent")));
        // One handler factory and one configure action are shared by the four agent master
        // clients, giving each a 20-second timeout and no redirects. IHttpClientFactory still
        // pools a separate handler for each client name.
        Func<HttpMessageHandler> agentMasterHandler = () =>
            new HttpClientHandler { AllowAutoRedirect = false };
        Action<HttpClient> agentMasterClient = client =>
            client.Timeout = TimeSpan.FromSeconds(20);
        builder.Services.AddHttpClient(RetailAgentCompanyMaster.ClientName, agentMasterClient)
            .ConfigurePrimaryHttpMessageHandler(agentMasterHandler);
        builder.Services.AddHttpClient(RetailAgentNormalUpdate.MasterClientName, agentMasterClient)
            .ConfigurePrimaryHttpMessageHandler(agentMasterHandler);
        builder.Services.AddHttpClient(RetailAgent.MasterNormalClientName, agentMasterClient)
            .ConfigurePrimaryHttpMessageHandler(agentMasterHandler);
        builder.Services.AddHttpClient(RetailAgentMenu.ClientName, agentMasterClient)
            .ConfigurePrimaryHttpMessageHandler(agentMasterHandler);
        // The three image-to-text consumers read the same Ai:ImageToText keys. The timeout
        // defaults to 45 seconds and is clamped into 1..180, so 0 gives 1 second and 600 gives
        // 180. Each is built eagerly here and registered as a ready instance.
        StockPriceImageParser stockPriceImages = new(
            builder.Configuration["Ai:ImageToTextEndpoint"],
            builder.Configuration["Ai:ImageToTextApiKey"],
            builder.Configuration["Ai:ImageToTextApiKeyHeader"],
            builder.Configuration["Ai:ImageToTextModel"],
            TimeSpan.FromSeconds(Math.Clamp(
                builder.Configuration.GetValue("Ai:ImageToTextTimeoutSeconds", 45), 1, 180)),
            OllamaModelClient.OfflineKey);
        builder.Services.AddSingleton(stockPriceImages);
        DocumentDrawingSource drawingSource = new(
            builder.Configuration["Ai:ImageToTextEndpoint"],
            builder.Configuration["Ai:ImageToTextApiKey"],
            builder.Configuration["Ai:ImageToTextApiKeyHeader"],
            builder.Configuration["Ai:ImageToTextModel"],
            TimeSpan.FromSeconds(Math.Clamp(
                builder.Configuration.GetValue("Ai:ImageToTextTimeoutSeconds", 45), 1, 180)),
            OllamaModelClient.OfflineKey);
        builder.Services.AddSingleton(drawingSource);
        SupplierDrawingSender drawingSender = new(
            builder.Configuration["Ai:ImageToTextEndpoint"],
            builder.Configuration["Ai:ImageToTextApiKey"],
            builder.Configuration["Ai:ImageToTextApiKeyHeader"],
            builder.Configuration["Ai:ImageToTextModel"],
            TimeSpan.FromSeconds(Math.Clamp(
                builder.Configuration.GetValue("Ai:ImageToTextTimeoutSeconds", 45), 1, 180)),
            OllamaModelClient.OfflineKey);
        builder.Services.AddSingleton(drawingSender);
        // Uses its own Ai:ProductTextImprove keys. The timeout defaults to 30 seconds and is
        // clamped into 1..120, so a configured 300 gives 120 seconds.
        ProductTextImproverClient productTextImprover = new(
            builder.Configuration["Ai:ProductTextImproveEndpoint"],
            builder.Configuration["Ai:ProductTextImproveApiKey"],
            builder.Configuration["Ai:ProductTextImproveApiKeyHeader"],
            builder.Configuration["Ai:ProductTextImproveModel"],
            TimeSpan.FromSeconds(Math.Clamp(
                builder.Configuration.GetValue("Ai:ProductTextImproveTimeoutSeconds", 30),
                1,
                120)),
            OllamaModelClient.OfflineKey);
        builder.Services.AddSingleton(productTextImprover);
        builder.Services.AddScoped<IErpEditionLicense>(sp => sp.GetRequiredService<ErpWidgetLicense>());
        // Allows 20 seconds and responses up to 2,000,000 bytes, and sends the fixed User-Agent
        // header on every request made with this named client.
        builder.Services.AddHttpClient("CloudflareEmail", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(20);
            client.MaxResponseContentBufferSize = 2_000_000;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; AllevikERP-WebApp)");
        });
        builder.Services.AddAuthorization();
        // Cookie lifetime is a fixed 240 minutes because sliding expiration is off. Replacing
        // OnRedirectToLogin turns every authentication challenge into a bare 401 instead of a
        // redirect to a login page.
        builder.Services.AddAuthentication("Cookies").AddCookie(options =>
        {
            options.Cookie.Name = "Allevik.Platform.Auth";
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Strict;
            options.ExpireTimeSpan = TimeSpan.FromMinutes(240);
            options.SlidingExpiration = false;
            options.Events.OnRedirectToLogin = context =>
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            };
        });
        // Session data is kept in the in-process memory cache and is lost on restart. The
        // 240-minute idle timeout matches the auth cookie. CompanyId and LocalAccessGranted, which
        // the middleware and auth endpoints below read, live here.
        builder.Services.AddDistributedMemoryCache();
        builder.Services.AddSession(options =>
        {
            options.Cookie.Name = "Allevik.Platform.Company";
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Strict;
            options.IdleTimeout = TimeSpan.FromMinutes(240);
        });
        // The widget, photo and backup clients disable redirects. The contract backup client
        // allows 110 seconds, the longest timeout after the marketplace client.
        builder.Services.AddHttpClient("ErpWidgets", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.MaxResponseContentBufferSize = 32_768;
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            { AllowAutoRedirect = false });
        builder.Services.AddHttpClient("ErpProductPhotos", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(12);
            client.MaxResponseContentBufferSize = 1_048_576;
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            { AllowAutoRedirect = false });
        builder.Services.AddHttpClient("ContractBackups", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(110);
            client.MaxResponseContentBufferSize = 1_048_576;
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            { AllowAutoRedirect = false });
        builder.Services.AddScoped<IReportSnapshotSource>(s =>
            s.GetRequiredService<ReportSnapshotReader>());
        builder.Services.AddScoped<IMailDeliveryAudit>(s =>
            s.GetRequiredService<MailAudit>());

        builder.Services.AddScoped<AllevikPlatformUpdateService>();
        builder.Services.AddScoped<LocalAccessSecret>();
        builder.Services.AddScoped<ErpCredentialProtector>();
        builder.Services.AddScoped<ErpIdentityService>();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<AutomaticUpdateMaintenance>();
        builder.Services.AddScoped<AutomaticUpdateStore>();
        builder.Services.AddScoped<AutomaticUpdateService>();
        builder.Services.AddScoped<UserAccountStore>();
        builder.Services.AddScoped<UserAccountService>();
        builder.Services.AddSingleton<WebAppAudit>();
        builder.Services.AddScoped<LegacyPasswordVerifier>();
        builder.Services.AddScoped<SqlCompanyCatalog>();
        builder.Services.AddScoped<WebLoginSecurity>();
        builder.Services.AddMemoryCache();
        builder.Services.AddScoped<IWebLoginNetwork, WebLoginNetwork>();
        builder.Services.AddScoped<IWebLoginCodeTransport, WebLoginCodeTransport>();
        builder.Services.AddScoped<WebLoginSecurityStore>();
        builder.Services.AddSingleton<WebLoginAttemptStore>();
        builder.Services.AddScoped<WebLicenseSessionStore>();
        builder.Services.AddScoped<WebPreferencesStore>();
        builder.Services.AddScoped<ErpWorkingDate>();
        builder.Services.AddSingleton<IErpElectronicTransport, ElectronicBridgeTransport>();
        builder.Services.AddSingleton<IReportRenderer, ReportRenderer>();
        builder.Services.AddSingleton<WebReportDesignerHost>();
        builder.Services.AddScoped<ReportDataCatalog>();
        builder.Services.AddScoped<ReportSnapshotReader>();
        builder.Services.AddScoped<ReportOutputStore>();
        builder.Services.AddScoped<ReportLayoutStore>();
        builder.Services.AddScoped<ReportLayoutService>();
        builder.Services.AddScoped<ReportOutputService>();
        builder.Services.AddScoped<AccountingVoucherService>();
        builder.Services.AddScoped<IntegrationService>();
        builder.Services.AddScoped<OrderImportService>();
        builder.Services.AddScoped<InvoiceEditorService>();
        builder.Services.AddScoped<OrderEditorService>();
        builder.Services.AddScoped<CustomerStatementService>();
        builder.Services.AddScoped<CustomerGuideReportService>();
        builder.Services.AddScoped<ChequeReceiptService>();
        builder.Services.AddScoped<RiskAnalysisService>();
        builder.Services.AddScoped<ChequeWorkspaceService>();
        builder.Services.AddScoped<BankSourceRules>();
        builder.Services.AddScoped<BankService>();
        builder.Services.AddScoped<AccountingAuditService>();
        builder.Services.AddScoped<QuoteContractService>();
        builder.Services.AddScoped<PersonnelService>();
        builder.Services.AddScoped<FixedAssetService>();
        builder.Services.AddScoped<CustomerMenuReportService>();
        builder.Services.AddScoped<FinanceFiveService>();
        builder.Services.AddScoped<RestaurantService>();
        builder.Services.AddScoped<ServiceMaintenanceService>();
        builder.Services.AddScoped<ProductionRecipeService>();
        builder.Services.AddScoped<ProductionDocumentService>();
        builder.Services.AddScoped<ProductionCostingService>();
        builder.Services.AddScoped<DekontService>();
        builder.Services.AddScoped<CustomerVoucherService>();
        builder.Services.AddScoped<FreeReportService>();
        builder.Services.AddScoped<OutgoingInvoiceService>();
        builder.Services.AddScoped<OutgoingDispatchService>();
        builder.Services.AddScoped<DashboardCatalogService>();
        builder.Services.AddScoped<CustomerConsoleService>();
        builder.Services.AddScoped<ElectronicToolsService>();
        builder.Services.AddScoped<MailReportDispatcher>();
        builder.Services.AddScoped<EmailEngineService>();
        builder.Services.AddScoped<MobileFieldService>();
        builder.Services.AddScoped<IReportMailTransport, ReportMailTransport>();
        builder.Services.AddScoped<DashboardUsageService>();
        builder.Services.AddScoped<CompanyMailService>();
        builder.Services.AddScoped<WebLicenseSessions>();
        builder.Services.AddScoped<WebServerLicenseStore>();
        builder.Services.AddScoped<WebSoapLicenseStore>();
        builder.Services.AddScoped<WebLicenseServerInfo>();
        builder.Services.AddScoped<WebLicenseSoapClient>();
        builder.Services.AddScoped<WebServerLicense>();
        builder.Services.AddScoped<FirstInstallStore>();
        // Membership registers these too when it is active.
        builder.Services.TryAddSingleton<FirstInstallCatalog>();
        builder.Services.TryAddSingleton<CompanyDefinitionCatalog>();
        builder.Services.TryAddScoped<CompanyDefaultsProvisioner>();
        builder.Services.AddScoped<ErpWidgetLicense>();
        builder.Services.AddScoped<SqlCustomerReader>();
        // Chosen per scope from the startup demoMode flag. In live mode the reader is resolved
        // from the SqlCustomerReader registration just above.
        builder.Services.AddScoped<ICustomerReader>(sp =>
            demoMode ? new DemoCustomerReader() : sp.GetRequiredService<SqlCustomerReader>());
        builder.Services.AddScoped<CustomerQuery>();
        builder.Services.AddScoped<SqlCustomerMovementReader>();
        builder.Services.AddScoped<ErpElectronicModuleLicense>();
        builder.Services.AddScoped<CustomerCardService>();
        builder.Services.AddScoped<CustomerDeleteRules>();
        builder.Services.AddHttpClient<ErpEmailSender>();
        builder.Services.AddScoped<BellAdminService>();
        builder.Services.AddScoped<BellNotificationStateService>();
        builder.Services.AddScoped<ContractBackupService>();
        builder.Services.AddScoped<CompanyAuthorizationService>();
        builder.Services.AddScoped<MailAudit>();
        builder.Services.AddScoped<MailMerge>();
        builder.Services.AddScoped<LetterFormService>();
        builder.Services.AddScoped<MailRecipients>();
        builder.Services.AddScoped<SpecialActivityLogRetention>();
        builder.Services.AddScoped<LetterFormState>();
        builder.Services.AddScoped<MailOutbox>();
        builder.Services.AddScoped<OutgoingMail>();
        builder.Services.AddScoped<CompanySettingsService>();
        builder.Services.AddScoped<CompanyDefinitionStore>();
        builder.Services.AddScoped<UserManagementService>();
        builder.Services.AddScoped<UserManagementStore>();
        builder.Services.AddSingleton<UserFieldCatalog>();
        builder.Services.AddScoped<LogWorkspaceService>();
        builder.Services.AddScoped<FarmService>();
        builder.Services.AddScoped<CampaignService>();
        builder.Services.AddScoped<TelsarenRewardService>();
        builder.Services.AddScoped<BirthdayCampaignApi>();
        builder.Services.AddScoped<TelsarenWebPushFactory>();
        builder.Services.AddScoped<FormMenu>();
        builder.Services.AddScoped<WarehouseCollectionBulkPostingApi>();
        builder.Services.AddScoped<SalesSignonService>();
        builder.Services.AddScoped<ProductQueryExecutor>();
        builder.Services.AddScoped<OrderSourceService>();
        builder.Services.AddScoped<ShipmentPlanningService>();
        builder.Services.AddScoped<InventoryBalanceService>();
        builder.Services.AddScoped<PrintProfiles>();
        builder.Services.AddScoped<CariCustomerOptions>();
        builder.Services.AddScoped<CariCustomerTransactions>();
        builder.Services.AddScoped<DefinitionCrud>();
        builder.Services.AddScoped<PriceChangeApi>();
        builder.Services.AddScoped<ProductImageApi>();
        builder.Services.AddScoped<ProductFileApi>();
        builder.Services.AddScoped<ErpPartnerAccountsApi>();
        builder.Services.AddScoped<PosSalePosting>();
        builder.Services.AddScoped<SupportToolsService>();
        builder.Services.AddScoped<VehicleServiceDocumentApi>();
        builder.Services.AddScoped<RetailAgentProductRuleQuery>();
        builder.Services.AddScoped<RetailAgentProductRuleWrite>();
        builder.Services.AddScoped<WebSideMenuService>();
        builder.Services.AddScoped<NotificationDeliveryService>();
        // The worker is registered both as scoped and as a hosted service. AddHostedService
        // creates its own singleton instance, separate from any scoped instance resolved inside a
        // request.
        builder.Services.AddSingleton<CampaignReminderWorker>();
        builder.Services.Configure<ScheduledBackupSettings>(
            builder.Configuration.GetSection(ScheduledBackupSettings.SectionName));
        builder.Services.AddScoped<ScheduledDatabaseBackupWorker>();
        builder.Services.AddScoped<UserFailedLoginMaintenance>();
        builder.Services.AddSingleton<ScheduledDatabaseBackupWorker.CrossProcessLock>();
        builder.Services.AddSingleton<ScheduledDatabaseBackupWorker.NoUpdateTask>();
        builder.Services.AddHostedService<ScheduledDatabaseBackupWorker>();
        builder.Services.AddScoped<WebErpNotificationSender>();
        builder.Services.AddScoped<WebCashHealthCheck>();
        builder.Services.AddScoped<WebVehicleServiceNotificationSender>();
        builder.Services.AddSingleton<DailyCashNotificationWorker>();
        builder.Services.AddSingleton<VehicleServiceNotificationWorker>();
        builder.Services.AddScoped<UyumsoftEInvoiceApi>();
        builder.Services.AddScoped<UyumsoftETransportApi>();
        builder.Services.AddScoped<UyumsoftMailbox>();
        builder.Services.AddScoped<LowBalanceAlertNotifier>();
        builder.Services.AddScoped<PurchaseOrderJobRunner>();
        builder.Services.AddScoped<PurchaseOrderApi>();
        builder.Services.AddScoped<PurchaseOrderCreateService>();
        builder.Services.AddScoped<PurchaseOrderGenerationWorker>();
        builder.Services.AddScoped<MembershipAccountApi>();
        builder.Services.AddScoped<MembershipService>();
        builder.Services.AddScoped<MembershipPackagePrograms>();
        builder.Services.AddScoped<WebPushOpinionSettings>();
        builder.Services.AddScoped<WebPushOpinionSender>();
        builder.Services.AddScoped<WebPushHealth>();
        builder.Services.AddScoped<BarBowlApi>();
        builder.Services.AddScoped<ReportTemplateService>();
        builder.Services.AddScoped<ReportTemplateEditor>();
        builder.Services.AddScoped<CustomerElectronicLabelService>();
        builder.Services.AddScoped<DocumentCaptureService>();
        builder.Services.AddScoped<FieldTrafficOpenRouteClient>();
        builder.Services.AddScoped<ProductionResolver>();
        builder.Services.AddScoped<ProductionOperationResourceMaintenance>();
        builder.Services.AddScoped<ProductionWorkOrderListSource>();
        builder.Services.AddScoped<ProductionWorkOrderSerialRules>();
        builder.Services.AddScoped<ProductionComponentTemplateExcel>();
        builder.Services.AddScoped<SmsExcelApi>();
        builder.Services.AddScoped<UnitOfMeasureService>();
        builder.Services.AddScoped<ProductResourceService>();
        // This directory is trimmed of whitespace and quotes only; unlike the special activity log
        // directory, trailing separators are kept.
        builder.Services.AddSingleton(new TaxPortalSettings
        {
            Directory = builder.Configuration["TaxPortalRecords:Directory"]?.Trim().Trim('"')
        });
        builder.Services.AddScoped<TaxPortalRecord>();
        builder.Services.AddScoped<TaxPortalFileStore>();
        builder.Services.AddScoped<WebHealthProbe>();
        // Hosted services start when RunAsync starts the host and stop during its shutdown.
        builder.Services.AddHostedService<WebHealthProbe.StaleRunnerCleanup>();
        builder.Services.AddHostedService<IntegrationRetryWorker>();
        builder.Services.AddSingleton<WebRuntimeUpdates>();

        builder.Services.AddScoped<CrmAccess>();
        builder.Services.AddScoped<CrmFinanceService>();
        builder.Services.AddScoped<CrmHistoryService>();
        builder.Services.AddScoped<CrmTicketService>();
        builder.Services.AddScoped<CrmTicketClient>();
        builder.Services.AddScoped<CrmTrackingService>();
        builder.Services.AddScoped<CrmVisitService>();
        builder.Services.AddScoped<CustomerAgingAnalysisService>();
        builder.Services.AddScoped<CustomerAgingAnalysisStore>();
        builder.Services.AddScoped<CustomerBlacklistService>();
        builder.Services.AddScoped<CustomerLifecycleService>();
        builder.Services.AddScoped<CustomerMaturityService>();
        builder.Services.AddScoped<CustomerSimulationService>();
        builder.Services.AddScoped<PostalCodeService>();
        builder.Services.AddScoped<CustomerPaymentTermService>();
        builder.Services.AddScoped<CustomerCurrencyTotalsService>();
        builder.Services.AddScoped<CustomerCurrencyTotalsStore>();
        builder.Services.AddScoped<CustomerMovementCommandService>();
        builder.Services.AddScoped<CustomerMapService>();
        builder.Services.AddScoped<CustomerChildAccess>();
        builder.Services.AddScoped<CustomerChildService>();
        builder.Services.AddScoped<TaxpayerLabelService>();
        builder.Services.AddScoped<CashSourceRules>();
        builder.Services.AddScoped<CashService>();
        builder.Services.AddScoped<AccountingIncomeService>();
        builder.Services.AddScoped<CurrencyTypeService>();
        builder.Services.AddScoped<ElectronicDispatchService>();
        builder.Services.AddScoped<ConsignmentDifferenceService>();
        builder.Services.AddScoped<ConsignmentService>();
        builder.Services.AddScoped<MaterialOptionSetService>();
        builder.Services.AddScoped<MaterialWarehouseVariantService>();
        builder.Services.AddScoped<LotCardService>();
        builder.Services.AddScoped<MaterialMovementService>();
        builder.Services.AddScoped<SqlDispatchReader>();
        builder.Services.AddScoped<StockConsoleService>();
        builder.Services.AddScoped<StockConsoleStore>();
        builder.Services.AddScoped<StockAvailabilityService>();
        builder.Services.AddScoped<TransportDirectoryService>();
        builder.Services.AddScoped<ForeignTradeAccess>();
        builder.Services.AddScoped<ImportCostService>();
        builder.Services.AddScoped<ConsolidatedSalesStore>();
        builder.Services.AddScoped<ConsolidatedSalesService>();
        builder.Services.AddScoped<DocumentControlService>();
        builder.Services.AddScoped<CostProductTreeService>();
        builder.Services.AddScoped<SubcontractProductionService>();
        builder.Services.AddScoped<FreeProductionService>();
        builder.Services.AddScoped<ProductTreeService>();
        builder.Services.AddScoped<TreeWorkOrderService>();
        builder.Services.AddScoped<ConstructionManufacturingService>();
        builder.Services.AddScoped<SectoralDefinitionService>();
        builder.Services.AddScoped<ConstructionQuickCardService>();
        builder.Services.AddScoped<AllevikAiCenterClient>();
        builder.Services.AddScoped<DynamicSalesService>();
        builder.Services.AddScoped<AllevikAiTools>();
        builder.Services.AddScoped<AllevikAiService>();
        builder.Services.AddScoped<MerchService>();
        builder.Services.AddScoped<SlaughterAnimalService>();
        builder.Services.AddScoped<SlaughterReportService>();
        builder.Services.AddScoped<ServiceContractService>();
        builder.Services.AddScoped<IncomeStatementStore>();
        builder.Services.AddScoped<BudgetReportService>();
        builder.Services.AddScoped<BudgetService>();
        // Adds the default unnamed client and the ai-center named client, both with library
        // default settings.
        builder.Services.AddHttpClient();
        builder.Services.AddHttpClient("allevik-ai-center");
        builder.Services.AddDataProtection();
        builder.Services.AddHostedService<MailOutboxWorker>();
        // The service collection is fixed from here on. The app.Use calls that follow run in
        // registration order for each request.
        WebApplication app = builder.Build();
        // Registered first, so these headers are set before anything downstream can write or
        // short-circuit the response, static files included.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            context.Response.Headers.ContentSecurityPolicy =
                "default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data: blob: https://tile.openstreetmap.org https://trthaberstatic.cdn.wp.trt.com.tr https://image.hurriyet.com.tr; media-src 'self' blob:; frame-src 'self' blob:; frame-ancestors 'none'";
            // This must remain the last directive, because the proof authority below is appended
            // with a leading space and so becomes another connect-src source.
            context.Response.Headers.ContentSecurityPolicy +=
                "; connect-src 'self' https://api.ipify.org";
            // GetLeftPart(UriPartial.Authority) keeps only scheme, host and port, dropping any
            // path or query from the configured proof address.
            Uri proofAuthority = app.Services.GetRequiredService<WebPublicIpProof>().Authority;
            if (proofAuthority != null)
                context.Response.Headers.ContentSecurityPolicy +=
                    " " + proofAuthority.GetLeftPart(UriPartial.Authority);
            // Runs after the security headers are set, just before the rest of the pipeline.
            app.Services.GetRequiredService<WebMapFrameHost>().Apply(context);
            await next();
        });
        app.Use((context, next) => WebPublicIpProof.Preserve(context, next));
        // The maintenance gate is resolved as a singleton from the root provider. It sits before
        // static files, session and authentication-dependent checks, so it sees every request
        // before those stages.
        app.Use((context, next) => app.Services.GetRequiredService<AutomaticUpdateMaintenance>().Invoke(context, next));
        // The web app's own files (wwwroot beside the server), such as the scripts the designer site's pages link.
        app.UseStaticFiles();
        // The MailOutbox is scoped, so each request gets its own. The scope returned by Enter is
        // disposed when the rest of the pipeline finishes or throws.
        app.Use(async (context, next) =>
        {
            using IDisposable mailScope = context.RequestServices.GetRequiredService<MailOutbox>().Enter();
            await next(context);
        });
        // Must come before any middleware or endpoint that reads context.Session: the logging
        // scope, the license checks and the auth endpoints.
        app.UseSession();
        // Every request gets a logging scope tagged with user, company and trace id. Only /api
        // requests are then timed and written to the WebAppAudit file.
        app.Use(async (context, next) =>
        {
            string userId = context.User.FindFirst("erpUserId")?.Value;
            string userName = context.User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value;
            string company = context.Session.GetString("CompanyId");
            using IDisposable scope = app.Logger.BeginScope(new Dictionary<string, object>
            {
                ["Source"] = "Web App",
                ["UserId"] = userId,
                ["UserName"] = userName,
                ["CompanyId"] = company,
                ["TraceId"] = context.TraceIdentifier
            });
            // Non-API requests keep the logging scope but skip auditing; the return prevents a
            // second call to next.
            if (!context.Request.Path.StartsWithSegments("/api"))
            {
                await next();
                return;
            }
            using System.Diagnostics.Activity managedActivity = System.Diagnostics.Activity.Current == null
                ? new System.Diagnostics.Activity("Web App audit").Start()
                : null;
            // The Activity above is started only when none is current, and is disposed when the
            // middleware exits. The stopwatch covers the whole downstream pipeline, the endpoint
            // included.
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            // Starts at 500 and is overwritten only after next returns normally, so a request that
            // throws is audited as 500 whatever status the response held.
            int status = 500;
            Exception failure = null;
            try
            {
                await next();
                status = context.Response.StatusCode;
            }
            catch (Exception exception)
            {
                // The exception is kept for the audit record and rethrown unchanged, so outer
                // handling still sees it.
                failure = exception;
                throw;
            }
            finally
            {
                // Claims and session are read again because the endpoint may have signed in,
                // signed out or changed company. The earlier value is kept when the new one is
                // missing, so a logout is still audited with the user who left.
                userId = context.User.FindFirst("erpUserId")?.Value ?? userId;
                userName = context.User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? userName;
                company = context.Session.GetString("CompanyId") ?? company;
                // An audit write failure is logged and swallowed, so it never replaces the
                // response or the exception already propagating.
                try
                {
                    await context.RequestServices.GetRequiredService<WebAppAudit>()
                        .Write(context, status, watch.Elapsed, userId, userName, company, failure);
                }
                catch (Exception auditException)
                {
                    app.Logger.LogError(auditException, "Web App audit file could not be written. TraceId {TraceId}",
                        context.TraceIdentifier);
                }
            }
        });
        // Sits inside the audit middleware, so the audit records whatever status this stage leaves
        // on the response.
        app.Use((context, next) => WebDatabaseErrors.Invoke(context, next));
        // Outside demo mode, /api paths other than /api/auth and the license bootstrap routes need
        // an authenticated cookie, otherwise they get a 401 with no body. /api/auth/status,
        // /api/auth/session and both login endpoints stay reachable before login.
        app.Use(async (context, next) =>
        {
            if (!demoMode && context.Request.Path.StartsWithSegments("/api") &&
                !context.Request.Path.StartsWithSegments("/api/auth") &&
                !WebLicenseActivation.BootstrapRoute(context.Request.Method, context.Request.Path) &&
                context.User.Identity?.IsAuthenticated != true)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            // Applies to every request that passed the check above, non-API paths included. A true
            // result means the guard has already answered, so next is not called.
            if (await WebClientRequestGuard.RejectInvalid(context)) return;

            await next();
        });
        // Applies only when a database is configured, and only to /api paths other than logout and
        // the bootstrap routes. The first block validates the server license; the second checks
        // the user seat for ERP users.
        app.Use(async (context, next) =>
        {
            if (databaseSettings.Configured
                && context.Request.Path.StartsWithSegments("/api")
                && context.Request.Path != "/api/auth/logout"
                && !WebLicenseActivation.BootstrapRoute(context.Request.Method, context.Request.Path))
            {
                // && binds tighter than ||, so validation runs when the policy requires it, or
                // when membership is active and the path is a membership login route.
                if (WebLicenseRequestPolicy.RequiresValidation(
                        context.Request.Method, context.Request.Path.Value ?? "",
                        context.User.HasClaim(c => c.Type == "erpUserId"))
                    || membershipConfiguration.Active
                        && MembershipBootstrap.LoginRoute(context.Request.Method, context.Request.Path.Value ?? ""))
                {
                    WebLicenseValidation license = await context.RequestServices
                        .GetRequiredService<WebServerLicense>()
                        .ValidateDetailed(context.RequestAborted);
                    ServerLicenseDecision accepted = license.Decision;
                    // A null decision ends the request with 503. The error code is
                    // license_required when no UnavailableMessage is set, and
                    // license_validation_unavailable otherwise. The message falls back from
                    // UnavailableMessage to ConfigurationProblem, then to the fixed text.
                    if (accepted == null)
                    {
                        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                        await context.Response.WriteAsJsonAsync(new
                        {
                            error = license.UnavailableMessage == null
                                ? "license_required" : "license_validation_unavailable",
                            message = license.UnavailableMessage ?? WebServerLicense.ConfigurationProblem(
                                    builder.Configuration, "installation-pending") ??
                                "Sunucu lisansı doğrulanamadı. Modül ve lisans aktivasyonu ekranından bu sunucunun lisansını etkinleştirin."
                        });
                        return;
                    }
                    // Later handlers in the same request can read the accepted decision from Items
                    // under the webLicenseDecision key.
                    context.Items["webLicenseDecision"] = accepted;
                }
                // The seat check applies only to requests carrying the erpUserId claim. It skips
                // the login and network endpoints, and the membership public routes when
                // membership is active.
                if (context.User.HasClaim(c => c.Type == "erpUserId")
                    && context.Request.Path != "/api/auth/erp-login"
                    && context.Request.Path != "/api/auth/login"
                    && context.Request.Path != "/api/auth/network"
                    && (!membershipConfiguration.Active
                        || !MembershipBootstrap.PublicRoute(context.Request.Method, context.Request.Path)))
                {
                    try
                    {
                        // When no seat is available, the form-menu session is cleared and the
                        // response is left to Reject; returning without next ends the request
                        // there.
                        bool seatAvailable = await context.RequestServices.GetRequiredService<WebLicenseSessions>()
                            .Check(context, context.RequestAborted);
                        if (!seatAvailable)
                        {
                            context.RequestServices.GetRequiredService<FormMenu>().OturumuTemizle();
                            await WebLicenseSessions.Reject(context);
                            return;
                        }
                    }
                    catch (Microsoft.Data.SqlClient.SqlException exception)
                        when (!WebDatabaseErrors.MissingSchema(exception))
                    {
                        // Handles only SQL errors that are not a missing schema. Missing-schema
                        // errors propagate to the WebDatabaseErrors middleware registered earlier,
                        // which wraps this one. The handled ones are recorded and answered with
                        // 503 and the trace id.
                        WebAppAudit.RecordFailure(exception);
                        app.Logger.LogWarning("Web App session SQL check unavailable. SqlNumber {SqlNumber} SqlState {SqlState} TraceId {TraceId}",
                            exception.Number, exception.State, context.TraceIdentifier);
                        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                        await context.Response.WriteAsJsonAsync(new
                        {
                            error = "license_sessions_unavailable",
                            message = "Yerel kullanıcı oturumu veritabanına erişilemiyor. Lütfen tekrar deneyin.",
                            traceId = context.TraceIdentifier
                        });
                        return;
                    }
                }
            }
            await next();
        });
        // Runs after the license and seat checks, so a request rejected there never reaches the
        // session lock.
        app.Use((context, next) => WebSessionLock.Enforce(context, next));
        // Membership pages and middleware join the chain here, after the session lock and before
        // any endpoint is mapped.
        MembershipBootstrap.Pages(app, membershipConfiguration);
        MembershipBootstrap.Use(app, membershipConfiguration);

        // Falls under /api/auth, so it passes the authentication gate. The version is the
        // informational version of the assembly containing WebAppAudit, or "unknown" when that
        // attribute is absent.
        app.MapGet("/api/auth/status", () => Results.Ok(new
        {
            application = "Web App",
            health = "ready",
            update = app.Services.GetRequiredService<AutomaticUpdateMaintenance>().Release(),
            version = typeof(WebAppAudit).Assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "unknown"
        }));
        // The updater's health check (AutomaticUpdateHost.Health) reads this; /health passes the
        // maintenance gate.
        app.MapGet("/health/ready", () => Results.Ok(new { status = "ready", release = app.Services.GetRequiredService<AutomaticUpdateMaintenance>().Release() }));
        // localAccess is true when the cookie is authenticated or the session holds the local
        // grant. seat is null unless something earlier in the request stored a LicenseSeat under
        // webLicenseSeat.
        app.MapGet("/api/auth/session", (HttpContext context) => new
        {
            demoMode,
            directErpLogin,
            authenticated = context.User.Identity?.IsAuthenticated ?? false,
            erpUser = context.User.HasClaim(c => c.Type == "erpUserId"),
            user = context.User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value,
            localAccess = (context.User.Identity?.IsAuthenticated ?? false) ||
                          context.Session.GetString("LocalAccessGranted") == "true",
            accessKeyRequired = accessKeyHash != null,
            seat = context.Items["webLicenseSeat"] as LicenseSeat,
            licenseWarning = WebServerLicense.OfflineWarning(context.User)
        });
        // Rejects a null key or one over 256 characters before hashing, then compares the digests
        // in fixed time. The previous seat is released first; if that fails with SQL, the endpoint
        // answers 503 and the session and cookie stay as they were.
        app.MapPost("/api/auth/login", async (PlatformLogin input, HttpContext context, WebLicenseSessions sessions) =>
        {
            if (accessKeyHash == null)
                return Results.Problem("Platformu Start-Platform.cmd ile başlatın.", statusCode: 503);
            if (input.AccessKey == null || input.AccessKey.Length > 256 ||
                !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(accessKeyHash,
                    System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(input.AccessKey))))
                return Results.Unauthorized();
            try { await sessions.Release(context, context.RequestAborted); }
            catch (SqlException) { return Results.Problem(
                "Önceki istemci lisans oturumu kapatılamadı. Lütfen tekrar deneyin.", statusCode: 503); }

            // Clearing the session drops any selected CompanyId and earlier state before local
            // access is granted and the local admin identity is signed in.
            context.Session.Clear();
            context.Session.SetString("LocalAccessGranted", "true");
            var identity = new System.Security.Claims.ClaimsIdentity(new[]
            {
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, "local-development-admin"),
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Role, "LocalDevelopmentAdmin")
            }, "Cookies");
            await context.SignInAsync("Cookies", new System.Security.Claims.ClaimsPrincipal(identity));
            return Results.NoContent();
        }).AddEndpointFilter<WebLoginAttemptFilter>();

        // Order of steps: release the old seat and form-menu state, set up the cookie and local
        // flag, check the password, run the login security step, select a company, then take a
        // seat. The first failing step decides the response.
        app.MapPost("/api/auth/erp-login", async (
            ErpLogin input,
            HttpContext context,
            ErpIdentityService identities,
            FormMenu formMenu,
            WebLicenseSessions sessions,
            WebLoginSecurity loginSecurity,
            CancellationToken ct) =>
        {
            if (demoMode)
                return Results.Problem("ERP kullanıcı girişi için canlı SistemDB bağlantısı gerekir.", statusCode: 409);
            if (!directErpLogin && context.User.Identity?.IsAuthenticated != true &&
                context.Session.GetString("LocalAccessGranted") != "true")
                return Results.Unauthorized();
            // A CompanyId of 0 is allowed and means no company is selected. Only the language "tr"
            // is accepted; anything else is a 400.
            if (input.UserName == null || input.Password == null || input.CompanyId < 0 || input.Language != "tr") return Results.BadRequest();
            try
            {
                // The old seat and form-menu state are released before any new identity is set up.
                // In direct mode the local flag and cookie are removed. Otherwise the local flag
                // is kept and the local admin identity is signed in again.
                await sessions.Release(context, ct);
                formMenu.OturumuTemizle();
                if (directErpLogin)
                {
                    context.Session.Remove("LocalAccessGranted");
                    await context.SignOutAsync();
                }
                else context.Session.SetString("LocalAccessGranted", "true");
                var identity = new System.Security.Claims.ClaimsIdentity(new[]
                {
                    new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, "local-development-admin"),
                    new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Role, "LocalDevelopmentAdmin")
                }, "Cookies");
                if (!directErpLogin)
                    await context.SignInAsync("Cookies", new System.Security.Claims.ClaimsPrincipal(identity));

                // Comes after the cookie handling above, so in direct mode a wrong password leaves
                // the caller signed out as well as refused with 401.
                ErpIdentity user = await identities.AuthenticateAsync(input.UserName, input.Password, ct);
                if (user == null)
                    return Results.Problem("Kullanıcı adı veya parola hatalı.", statusCode: 401);
                // Set before Begin, so code running later in this request can tell that the
                // password check passed.
                context.Items["WebLoginPasswordAccepted"] = true;
                // A non-null result is returned as 200 with that object. Company selection and
                // seat assignment are then skipped for this call.
                var mandatory = await loginSecurity.Begin(context, user, input.CompanyId, input.Language, ct);
                if (mandatory != null)
                    return Results.Ok(mandatory);

                CompanyChoice selected = null;
                // A positive id prepares that company. Zero clears the form-menu state, so SignIn
                // receives a null company id.
                if (input.CompanyId > 0)
                    selected = await formMenu.GirisHazirlaAsync(user, input.CompanyId, input.Language, ct);
                else
                    formMenu.OturumuTemizle();
                // A refused seat clears the form-menu state and returns 409 with both counts. For
                // example, Used 5 and Limit 5 put both numbers into the message and the JSON body.
                LicenseSeat seat = await sessions.SignIn(context, user, selected?.Id, ct);
                if (!seat.Allowed)
                {
                    formMenu.OturumuTemizle();
                    return Results.Json(new
                    {
                        error = "license_full",
                        message = $"Kullanıcı lisansı dolu. Aktif istemci: {seat.Used}, lisans kapasitesi: {seat.Limit}. Başka bir istemciden çıkış yapıldıktan sonra tekrar deneyin.",
                        used = seat.Used,
                        limit = seat.Limit
                    }, statusCode: StatusCodes.Status409Conflict);
                }
                return Results.Ok(new { company = selected, user = user.DisplayName });
            }
            catch (AutomaticUpdateAdmissionException exception)
            {
                formMenu.OturumuTemizle();
                return Results.Problem(exception.Message, statusCode: StatusCodes.Status409Conflict);
            }
            catch (CardRuleException exception)
            {
                return Results.Problem(exception.Message, statusCode: exception.Status);
            }
            catch (Exception exception) when (exception is System.Net.Mail.SmtpException ||
                                              exception is System.Net.Http.HttpRequestException ||
                                              exception is TaskCanceledException ||
                                              exception is FormatException ||
                                              exception is ArgumentException ||
                                              exception is System.Text.Json.JsonException)
            {
                return Results.Problem("Giriş kodu gönderilemedi. ERP e-posta/Netgsm bağlantı tanımlarını kontrol edin.", statusCode: 503);
            }
            catch (ErpAccessDeniedException)
            {
                return Results.Problem("Bu şirkete giriş yetkiniz bulunmuyor.", statusCode: 403);
            }
            catch (SqlException exception)
            {
                // The SQL error is recorded and its number goes into the message; the trace id
                // goes into the problem extensions for log correlation.
                WebAppAudit.RecordFailure(exception);
                return Results.Problem($"ERP giriş sorgusu başarısız (SQL {exception.Number}).", statusCode: 503,
                    extensions: new Dictionary<string, object> { ["traceId"] = context.TraceIdentifier });
            }
            catch (Exception exception) when (
                exception is System.Reflection.TargetInvocationException ||
                exception is System.IO.FileNotFoundException ||
                exception is TypeLoadException ||
                exception is System.IO.FileLoadException ||
                exception is InvalidOperationException)
            {
                return Results.Problem("ERP parola doğrulama bileşeni veya şirket bağlantısı kullanılamıyor.", statusCode: 503);
            }
        }).AddEndpointFilter<WebLoginAttemptFilter>();


        // This path is excluded from the license middleware, so logout works even when license
        // validation would fail.
        app.MapPost("/api/auth/logout", async (HttpContext context,
            FormMenu formMenu, WebLicenseSessions sessions) =>
        {
            // Captured before sign-out, so a user who had local access keeps the
            // LocalAccessGranted flag after logging out.
            bool localAccess = context.User.Identity?.IsAuthenticated == true ||
                               context.Session.GetString("LocalAccessGranted") == "true";
            // A SQL failure while releasing the seat is only logged, and logout continues.
            try { await sessions.Release(context, context.RequestAborted); }
            catch (Microsoft.Data.SqlClient.SqlException)
            {
                app.Logger.LogWarning("Web App logout seat release unavailable; session will expire.");
            }
            formMenu.OturumuTemizle();
            if (localAccess)
                context.Session.SetString("LocalAccessGranted", "true");
            await context.SignOutAsync();
            return Results.NoContent();
        });

        app.MapGet("/api/auth/me", async (SqlCompanyCatalog catalog, CancellationToken ct) =>
        {
            // connected is true only when the company catalog can be listed. SQL errors are
            // swallowed and report false; demo mode and a server without a database never try.
            bool connected = false;
            if (!demoMode && databaseSettings.Configured)
            {
                try { await catalog.ListAsync(ct); connected = true; }
                catch (SqlException) { }
            }
            // The user field is the same fixed literal in every case, whatever the cookie holds.
            return Results.Ok(new
            {
                application = "Allevik Platform",
                demoMode,
                connected,
                databaseConfigured = databaseSettings.Configured,
                user = "local-development-admin"
            });
        });

        // Demo mode returns an empty list with direct set to true. Live mode needs the erpUserId
        // claim. selected is the session CompanyId, or null when it is missing or not an integer.
        app.MapGet("/api/auth/companies", async (FormMenu formMenu, HttpContext context, CancellationToken ct) =>
        {
            if (demoMode) return Results.Ok(new { direct = true, companies = Array.Empty<CompanyChoice>(), selected = (int?)null });
            if (!context.User.HasClaim(c => c.Type == "erpUserId")) return Results.Unauthorized();
            try
            {
                var companies = await formMenu.YetkiliSirketlerAsync(ct);
                return Results.Ok(new
                {
                    direct = false,
                    companies,
                    selected = int.TryParse(context.Session.GetString("CompanyId"), out int selected) ? selected : (int?)null
                });
            }
            catch (ErpAccessDeniedException)
            {
                return Results.StatusCode(403);
            }
            catch (SqlException exception)
            {
                return Results.Problem($"SistemDB şirket sorgusu başarısız (SQL {exception.Number}). Sunucu JSON ayarını kontrol edin.", statusCode: 503);
            }
        });

        // The selection itself is done by SirketSecAsync. Invalid company database settings
        // surface as InvalidOperationException and are mapped to 409.
        app.MapPost("/api/auth/company", async (CompanySelection input, FormMenu formMenu, CancellationToken ct) =>
        {
            if (demoMode) return Results.BadRequest();
            try
            {
                return Results.Ok(await formMenu.SirketSecAsync(input.CompanyId, ct));
            }
            catch (ErpAccessDeniedException)
            {
                return Results.StatusCode(403);
            }
            catch (SqlException exception)
            {
                return Results.Problem($"Şirket bağlantısı başarısız (SQL {exception.Number}).", statusCode: 503);
            }
            catch (InvalidOperationException)
            {
                return Results.Problem("Şirket veritabanı ayarı eksik veya geçersiz.", statusCode: 409);
            }
        });

        // YukleAsync must finish before the AktifSirket, AktifKullanici and other context
        // properties are read. Only four user fields are projected into the response.
        app.MapGet("/api/auth/context", async (FormMenu formMenu, CancellationToken ct) =>
        {
            if (demoMode) return Results.Ok(new { demoMode = true });
            try
            {
                await formMenu.YukleAsync(ct);
                return Results.Ok(new
                {
                    demoMode = false,
                    company = formMenu.AktifSirket,
                    user = formMenu.AktifKullanici is { } user
                        ? new { user.Id, user.DisplayName, user.UserName, user.Admin }
                        : null,
                    companyNo = formMenu.SirketNo,
                    period = formMenu.AktifDonem,
                    language = formMenu.Dil,
                    localAdmin = formMenu.YerelYonetici
                });
            }
            catch (CompanySelectionRequiredException)
            {
                return Results.Problem("Önce şirket seçin.", statusCode: 409);
            }
            catch (ErpAccessDeniedException)
            {
                return Results.StatusCode(403);
            }
            catch (SqlException exception)
            {
                return Results.Problem($"Oturum bağlamı yüklenemedi (SQL {exception.Number}).", statusCode: 503);
            }
        });

        // Access-denied and missing-company errors during loading are swallowed, leaving admin
        // false. SQL errors are not caught here. Modules are filtered by BusinessHoursNavigation
        // and then, when membership is active, by the current package.
        app.MapGet("/api/navigation", async (FormMenu menu, HttpContext context, CancellationToken ct) =>
        {
            bool admin = false;
            try
            {
                await menu.YukleAsync(ct);
                admin = menu.AktifKullanici?.Admin == true;
            }
            catch (ErpAccessDeniedException) { }
            catch (CompanySelectionRequiredException) { }
            NavigationModule[] modules = BusinessHoursNavigation.Visible(navigation.Modules, admin);
            if (membershipConfiguration.Active)
            {
                MembershipAccount membership = await context.RequestServices.GetRequiredService<MembershipService>()
                    .Current(context, ct);
                modules = context.RequestServices.GetRequiredService<MembershipPackagePrograms>()
                    .Filter(modules, membership.Package);
            }
            return new
            {
                source = "ErisimAgaci.GetMenuListesi",
                live = true,
                sourceNodeCount = navigation.SourceNodeCount,
                modules
            };
        });

        // The path is under /health, not /api, so neither the authentication gate nor the license
        // middleware applies; both test the /api prefix. /health/ready works the same way.
        app.MapGet("/health/update-drain", (HttpContext context, AutomaticUpdateMaintenance gate) =>
            gate.Drain(context));

        // Hidden customer types are loaded only outside demo mode, and an unrestricted user hides
        // none. "Tanımsız" is prepended before Distinct, so it appears once even when the option
        // list already contains it.
        app.MapGet("/api/cariler/options", async (FormMenu menu, CancellationToken ct) =>
        {
            try
            {
                short[] hidden = [];
                if (!demoMode)
                {
                    await menu.YukleAsync(ct);
                    var access = await menu.CariYetkileriniYukleAsync(ct);
                    if (!access.Unrestricted) hidden = access.HiddenTypes.ToArray();
                }
                return Results.Ok(new
                {
                    sektors = CustomerSectorOptions.All.Select(o => o.Label).Prepend("Tanımsız")
                        .Distinct().ToArray(),
                    types = CustomerCardFields.All.Single(f => f.Key == "KullanimTuru").Options
                        .Select(o => o.Label).Prepend("Tanımsız").Distinct().ToArray(),
                    customerTypes = CustomerListFilters.VisibleTypes(hidden)
                });
            }
            catch (ErpAccessDeniedException)
            {
                return Results.StatusCode(403);
            }
            catch (CompanySelectionRequiredException)
            {
                return Results.StatusCode(409);
            }
            catch (SqlException)
            {
                return Results.Problem("Cari filtre yetkileri okunamadı.", statusCode: 503);
            }
        });

        // ArgumentException from the query becomes a 400 with its message. Missing company gives
        // 409, access denial 403, and SQL failure 503 with the error number.
        app.MapGet("/api/cariler", async ([AsParameters] CustomerListRequest request, CustomerQuery query, CancellationToken cancellation) =>
        {
            try
            {
                return Results.Ok(await query.ExecuteAsync(request, cancellation));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
            catch (CompanySelectionRequiredException)
            {
                return Results.Problem("Önce şirket ve dönem seçin.", statusCode: 409);
            }
            catch (ErpAccessDeniedException)
            {
                return Results.Problem("Cari hesapları görme veya şirket kapsamı yetkiniz bulunmuyor.", statusCode: 403);
            }
            catch (SqlException exception)
            {
                return Results.Problem(
                    $"Cari sorgusu başarısız (SQL {exception.Number}). Bağlantı ve şemayı kontrol edin.",
                    statusCode: 503);
            }
            catch (InvalidOperationException)
            {
                return Results.Problem("Şirket cari şeması veya bağlantı ayarları eksik.", statusCode: 409);
            }
        });

        // Returns the static screen definition and touches no SQL or session.
        app.MapGet("/api/screens/cards/cariler", () => CustomerScreen.Definition);
        app.MapGet("/api/cariler/{customerId:int}/movements/{movementId:int}", async (
            int customerId,
            int movementId,
            SqlCustomerMovementReader reader,
            CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await reader.Preview(customerId, movementId, ct));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
            catch (ErpAccessDeniedException)
            {
                return Results.StatusCode(403);
            }
            catch (CompanySelectionRequiredException)
            {
                return Results.StatusCode(409);
            }
            catch (SqlException exception)
            {
                return Results.Problem(
                    $"Belge önizlemesi okunamadı (SQL {exception.Number}).",
                    statusCode: 503);
            }
        });
        app.MapGet("/api/screens/cari-hareketleri/info", () => CustomerMovementScreen.Definition);

        app.MapGet("/api/cariler/movements", async (
            [AsParameters] MovementRequest request,
            SqlCustomerMovementReader reader,
            CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await reader.Read(request, ct));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
            catch (CardRuleException exception)
            {
                return Results.Json(new { error = exception.Message }, statusCode: exception.Status);
            }
            catch (ErpAccessDeniedException)
            {
                return Results.StatusCode(403);
            }
            catch (CompanySelectionRequiredException)
            {
                return Results.Problem("Önce şirket seçin.", statusCode: 409);
            }
            catch (SqlException exception)
            {
                return Results.Problem(
                    $"Cari hareketleri okunamadı (SQL {exception.Number}).",
                    statusCode: 503);
            }
        });
        // The preview and the delete share the same CustomerDeleteRules. A SQL failure during
        // delete is reported as 409, not 503.
        app.MapGet("/api/screens/cards/cariler/delete-preview", async (int id, CustomerCardService cards, CustomerDeleteRules rules, CancellationToken ct) =>
        {
            try { return Results.Ok(await cards.DeletePreview(id, rules, ct)); }
            catch (CardRuleException exception) { return Results.Json(new { error = exception.Message }, statusCode: exception.Status); }
            catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
            catch (CompanySelectionRequiredException) { return Results.StatusCode(409); }
            catch (SqlException) { return Results.Problem("Silme kontrolü okunamadı. Şemayı kontrol edin.", statusCode: 503); }
        });
        app.MapPost("/api/screens/cards/cariler/delete", async (DeleteCustomerCard input, CustomerCardService cards, CustomerDeleteRules rules, CancellationToken ct) =>
        {
            try { await cards.Delete(input, rules, ct); return Results.NoContent(); }
            catch (CardRuleException exception) { return Results.Json(new { error = exception.Message }, statusCode: exception.Status); }
            catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
            catch (CompanySelectionRequiredException) { return Results.StatusCode(409); }
            catch (SqlException) { return Results.Problem("Cari silinemedi. Bağlantılar, şema veya silme kaydı nedeniyle işlem geri alındı.", statusCode: 409); }
        });
        // page defaults to 1 when it is absent from the query string.
        app.MapGet("/api/screens/cards/cariler/record-info", async (
            int id, int? page, string search, CustomerCardService cards, CancellationToken ct) =>
        {
            try { return Results.Ok(await cards.RecordInfo(id, page ?? 1, search, ct)); }
            catch (CardRuleException exception) { return Results.Json(new { error = exception.Message }, statusCode: exception.Status); }
            catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
            catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
            catch (SqlException) { return Results.Problem("Kayıt geçmişi okunamadı. Log tablosu ve bağlantıyı kontrol edin.", statusCode: 503); }
        });
        app.MapGet("/api/screens/cards/cariler/permissions", async (CustomerCardService cards, CancellationToken ct) =>
        {
            try { return Results.Ok(await cards.Permissions(ct)); }
            catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
            catch (SqlException) { return Results.Problem("Cari işlem yetkileri okunamadı.", statusCode: 503); }
        });
        app.MapGet("/api/screens/cards/cariler/numbers", async (
            string mode, int id, string department, CustomerCardService cards, CancellationToken ct) =>
        {
            try { return Results.Ok(new { items = await cards.Numbers(mode, id, department, ct) }); }
            catch (CardRuleException exception) { return Results.Json(new { error = exception.Message }, statusCode: exception.Status); }
            catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
            catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
            catch (SqlException) { return Results.Problem("Cari numara şablonları okunamadı.", statusCode: 503); }
        });
        // For a CardRuleException, the warnings are returned along with the error so the form can
        // show them.
        app.MapGet("/api/screens/cards/cariler/{mode}/{id:int}", async (string mode, int id, CustomerCardService cards, CancellationToken ct) =>
        {
            try { return Results.Ok(await cards.Load(mode, id, ct)); }
            catch (CardRuleException exception)
            {
                return Results.Json(new { error = exception.Message, warnings = exception.Warnings }, statusCode: exception.Status);
            }
            catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
            catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
            catch (SqlException exception) { return Results.Problem($"Cari formu okunamadı (SQL {exception.Number}).", statusCode: 503); }
        });
        // year is optional. Access denial here returns a JSON explanation instead of a bare 403.
        app.MapGet("/api/screens/cards/cariler/{mode}/{id:int}/totals", async (
            string mode, int id, int? year, CustomerCardService cards, CancellationToken ct) =>
        {
            try { return Results.Ok(await cards.Totals(mode, id, year, ct)); }
            catch (CardRuleException exception) { return Results.Json(new { error = exception.Message }, statusCode: exception.Status); }
            catch (ErpAccessDeniedException) { return Results.Json(new { error = "Hesap toplamları için cari kartı ve cari hareketleri okuma yetkisi gerekiyor." }, statusCode: 403); }
            catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
            catch (SqlException) { return Results.Problem("Hesap toplamları okunamadı. Bağlantıyı kontrol edip yeniden deneyin.", statusCode: 503); }
        });
        // Passes the caller's ClaimsPrincipal and the SOAP license store through to QueryTaxpayer.
        app.MapGet("/api/screens/cards/cariler/electronic-taxpayer/query",
            async ([AsParameters] CustomerTaxpayerQuery input, CustomerCardService cards,
                System.Security.Claims.ClaimsPrincipal principal, CancellationToken ct,
                WebSoapLicenseStore states) =>
            {
                try { return Results.Ok(await cards.QueryTaxpayer(input, principal, ct, states)); }
                catch (CardRuleException exception) { return Results.Json(new { error = exception.Message }, statusCode: exception.Status); }
                catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
                catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
                catch (SqlException) { return Results.Problem("Mükellef sorgu ayarları okunamadı.", statusCode: 503); }
            });
        app.MapGet("/api/screens/cards/cariler/electronic-labels/query",
            async ([AsParameters] CustomerElectronicLabelQuery input, CustomerCardService cards, CancellationToken ct) =>
        {
            try { return Results.Ok(await cards.ElectronicLabels(input, ct)); }
            catch (CardRuleException exception) { return Results.Json(new { error = exception.Message }, statusCode: exception.Status); }
            catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
            catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
            catch (SqlException) { return Results.Problem("ERP kayıtlı etiket listesi okunamadı. Bağlantı ve tabloyu kontrol edin.", statusCode: 503); }
        });
        // As with Load, warnings travel with a CardRuleException. A SQL error is reported as 409
        // with its number.
        app.MapPost("/api/screens/cards/cariler/save", async (SaveCustomerCard input, CustomerCardService cards, CancellationToken ct) =>
        {
            try { return Results.Ok(await cards.Save(input, ct)); }
            catch (CardRuleException exception)
            {
                return Results.Json(new { error = exception.Message, warnings = exception.Warnings }, statusCode: exception.Status);
            }
            catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
            catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
            catch (SqlException exception) { return Results.Problem($"Cari kaydedilemedi (SQL {exception.Number}); verileri kontrol edin.", statusCode: 409); }
        });

        // Module routes are added after the inline ones. All of them run behind the middleware
        // chain built above.
        MembershipBootstrap.Map(app, membershipConfiguration);
        WebLoginEndpoints.Map(app);
        WebSessionLock.Map(app);
        WebActiveSessions.Map(app);
        WebLicenseSummaryService.Map(app);
        WebPreferencesStore.Map(app);
        DatabaseBackupStatus.Map(app);
        ErpWorkingDate.Map(app);
        ApplicationBuildInfo.Map(app);
        DashboardUsageService.Map(app);
        CompanyMailService.Map(app);
        AutomaticUpdateService.Map(app);
        UserAccountEndpoints.Map(app);
        CrmEndpoints.Map(app);
        CustomerAgingAnalysisEndpoints.Map(app);
        CustomerBlacklistService.Map(app);
        CustomerBulkEndpoints.Map(app);
        CustomerContextEndpoints.Map(app);
        CustomerLifecycleEndpoints.Map(app);
        CustomerMaturityEndpoints.Map(app);
        CustomerMenuEndpoints.Map(app);
        CustomerMenuReportEndpoints.Map(app);
        CustomerMovementCommandEndpoints.Map(app);
        CustomerQuickTransactionEndpoints.Map(app);
        CustomerSimulationEndpoints.Map(app);
        PostalCodeEndpoints.Map(app);
        CustomerPaymentTermEndpoints.Map(app);
        RiskAnalysisEndpoints.Map(app);
        CustomerCurrencyTotalsEndpoints.Map(app);
        BankEndpoints.Map(app);
        AccountingVoucherEndpoints.Map(app);
        AccountingIncomeService.Map(app);
        AutomaticSpecialClosingEndpoints.Map(app);
        CurrencyTypeEndpoints.Map(app);
        ConsignmentDifferenceService.Map(app);
        ConsolidatedSalesEndpoints.Map(app);
        DocumentControlEndpoints.Map(app);
        ElectronicDispatchEndpoints.Map(app);
        ImportCostEndpoints.Map(app);
        StockAvailabilityEndpoints.Map(app);
        TransportEndpoints.Map(app);
        ConstructionManufacturingService.Map(app);
        CostProductTreeService.Map(app);
        FreeProductionService.Map(app);
        ProductTreeService.Map(app);
        ProductionCostingService.Map(app);
        SubcontractProductionService.Map(app);
        TreeWorkOrderService.Map(app);
        AllevikAiEndpoints.Map(app);
        MerchService.Map(app);
        SlaughterAnimalEndpoints.Map(app);
        SlaughterReportService.Map(app);
        ServiceContractService.Map(app);
        MobileFieldEndpoints.Map(app);
        BudgetReportService.Map(app);
        EmailEngineService.Map(app);
        FreeReportService.Map(app);
        BudgetService.Map(app);
        ReportOutputEndpoints.Map(app);
        ReportLayoutEndpoints.Map(app);
        ConsignmentEndpoints.Map(app);
        IntegrationEndpoints.Map(app);
        OrdersEndpoints.Map(app);
        WebLicenseActivation.Map(app);
        FirstInstallRoutes.Map(app);
        WebPublicIpProof.Map(app);
        MaterialOptionSetEndpoints.Map(app);
        MaterialWarehouseVariantService.Map(app);
        UserManagementEndpoints.Map(app);
        LogWorkspaceEndpoints.Map(app);
        CompanySettingsService.Map(app);
        FarmEndpoints.Map(app);
        PersonnelService.Map(app);
        CustomerMapService.Map(app);
        LotCardService.Map(app);
        SectoralDefinitionService.Map(app);
        CustomerChildService.Map(app);
        TaxpayerLabelService.Map(app);
        DashboardCatalogService.Map(app);
        MaterialMovementService.Map(app);
        ShipmentPlanningService.Map(app);
        ConstructionQuickCardService.Map(app);
        DispatchEndpoints.Map(app);
        // Starts the hosted services and listens until shutdown; Main returns only after the host
        // stops.
        await app.RunAsync();
    }
}

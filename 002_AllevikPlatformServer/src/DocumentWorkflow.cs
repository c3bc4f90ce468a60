/*
 * Keeps one user's and one company's context for document work, either for a web request or for a
 * background job. On the request path, YukleAsync first loads the user from the authentication
 * claims. It then loads the company whose ID is stored in the session, checking it against the
 * companies the user may use. That company's database row sets the document text-case options that
 * every company connection receives. LoadBackgroundAsync fills the same state without an
 * HttpContext. SirketSecAsync, GirisHazirlaAsync and OturumuTemizle clear the cached state so the
 * next load reads it again.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Text;



namespace Allevik.Platform.Server
{
    internal sealed record ExportDocumentUpload(string Name, string Type, string Description, byte[] Bytes);
    internal sealed record ExportDocumentFile(string Name, byte[] Bytes);
    internal sealed class FormMenu
    {
        /// <summary>
        /// When true, CalismaTarihi, Dil and YerelYonetici use fixed values instead of reading the
        /// HttpContext, which does not exist in a background run.
        /// </summary>
        private bool background;
        IHttpContextAccessor accessor;
        ErpIdentityService identities;
        SqlCompanyCatalog catalog;
        ErpDatabaseSettings settings;
        IMembershipCompanyAccess? memberships;
        /// <summary>
        /// Cache flags: once set, the user or company lookups are skipped until a reset method
        /// clears them.
        /// </summary>
        bool userLoaded, companyLoaded;
        string? companyConnection;
        CustomerAccess? customerAccess;
        /// <summary>
        /// Starts with every option false and is replaced only when LoadDocumentTextCase reads the
        /// company row.
        /// </summary>
        DocumentTextCaseOptions documentTextCase;
        internal async Task LoadBackgroundAsync(int userId, int companyId, CancellationToken ct)
        {
            // Runs only outside a request and only on a fresh instance; any earlier load makes it
            // refuse.
            if (accessor.HttpContext != null || userLoaded || companyLoaded) throw new ErpAccessDeniedException();
            var user = await identities.FindAsync(userId, ct) ?? throw new ErpAccessDeniedException();
            // The company must exist in the catalog and pass CanUseCompanyAsync; unlike
            // YetkiliSirketlerAsync, no membership filter or Admin bypass applies.
            var company = (await catalog.ListAsync(ct)).SingleOrDefault(c => c.Id == companyId) ?? throw new ErpAccessDeniedException();
            if (!await identities.CanUseCompanyAsync(user, company.Code, ct)) throw new ErpAccessDeniedException();
            var (connection, _) = await catalog.ResolveAsync(companyId, ct);
            AktifKullanici = user;
            AktifSirket = company;
            companyConnection = connection;
            // The flags are set before LoadDocumentTextCase, which needs AktifSirket to be
            // assigned already.
            background = userLoaded = companyLoaded = true;
            await LoadDocumentTextCase(ct);
        }
        public FormMenu(IHttpContextAccessor accessor, ErpIdentityService identities, SqlCompanyCatalog catalog, ErpDatabaseSettings settings, IMembershipCompanyAccess? memberships = null)
        {
            this.accessor = accessor;
            this.identities = identities;
            this.catalog = catalog;
            this.settings = settings;
            this.memberships = memberships;
            documentTextCase = new DocumentTextCaseOptions(false, false, false);
        }
        /// <summary>
        /// Throws access denied rather than returning null, so any session or claim read in a
        /// background run fails that way.
        /// </summary>
        HttpContext Context => accessor.HttpContext ?? throw new ErpAccessDeniedException();
        async Task LoadDocumentTextCase(CancellationToken ct)
        {
            using var connection = SistemBaglantisiOlustur();
            await connection.OpenAsync(ct);
            // Single() throws unless exactly one company row matches the ID.
            var rows = await SqlRowReader.Read(connection, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", AktifSirket!.Id));
            documentTextCase = DocumentTextCaseOptions.From(rows.Single());
        }
        internal ErpIdentity? AktifKullanici { get; private set; }
        internal CompanyChoice? AktifSirket { get; private set; }
        internal string? SirketNo => AktifSirket?.Code;
        /// <summary>
        /// Background runs take today's date in Istanbul time, while requests resolve the working
        /// date from the session, user and company.
        /// </summary>
        internal DateTime CalismaTarihi => background ? MailScheduleRules.IstanbulNow().Date : ErpWorkingDate.Resolve(Context.Session, AktifKullanici?.Id, AktifSirket?.Id);
        internal string? BolumNo => AktifKullanici?.DefaultDepartmentCode;
        internal int? AktifDonem => AktifSirket?.Year;
        internal string Dil => background ? "tr" : Context.Session.GetString("Language") ?? "tr";
        internal bool YerelYonetici => !background && Context.User.IsInRole("LocalDevelopmentAdmin");
        internal bool UyelikEtkin => memberships != null;
        async Task KullaniciYukleAsync(CancellationToken ct)
        {
            // The background path keeps the user already loaded and never looks at claims.
            if (background && userLoaded)
                return;

            // This check comes before the cache test, so every request-path call re-checks
            // authentication even when the user is cached.
            if (Context.User.Identity?.IsAuthenticated != true)
                throw new ErpAccessDeniedException();
            if (userLoaded)
                return;

            // A missing or non-numeric erpUserId claim is treated as access denied.
            if (!int.TryParse(Context.User.FindFirst("erpUserId")?.Value, out int id))
                throw new ErpAccessDeniedException();

            var user = await identities.FindAsync(id, ct);
            
            AktifKullanici = user ?? throw new ErpAccessDeniedException();
            userLoaded = true;
        }
        internal async Task<IReadOnlyList<CompanyChoice>> YetkiliSirketlerAsync(CancellationToken ct)
        {
            await KullaniciYukleAsync(ct);
            var companies = await catalog.ListAsync(ct);
            // When a membership source is present, only companies whose ID it returns stay in the
            // list.
            if (memberships != null)
            {
                var membershipCompanies = await memberships.Allowed(Context, ct);
                companies = companies.Where(c => membershipCompanies.Contains(c.Id)).ToArray();
            }
            var allowed = new List<CompanyChoice>();
            foreach (var company in companies)
            {
                // Admin users get every remaining company; others are checked one company at a
                // time.
                if (AktifKullanici!.Admin || await identities.CanUseCompanyAsync(AktifKullanici, company.Code, ct))
                    allowed.Add(company);
            }
            // Matches ignore case, so a default code "abc" flags company "ABC"; a blank default
            // code flags no company.
            var preferred = allowed.FirstOrDefault(c => !string.IsNullOrWhiteSpace(AktifKullanici!.DefaultCompanyCode) && string.Equals(c.Code, AktifKullanici.DefaultCompanyCode, StringComparison.OrdinalIgnoreCase));
            return allowed.Select(c => c with { IsDefault = c.Id == preferred?.Id }).ToArray();
        }
        internal async Task YukleAsync(CancellationToken ct)
        {
            await KullaniciYukleAsync(ct);
            if (companyLoaded)
                return;
            // A missing or non-numeric session value means no company was chosen yet, which is
            // reported separately from access denied.
            if (!int.TryParse(Context.Session.GetString("CompanyId"), out int id))
                throw new CompanySelectionRequiredException();
            var companies = await YetkiliSirketlerAsync(ct);
            // The session's company is re-checked against the allowed list on every fresh load.
            AktifSirket = companies.SingleOrDefault(c => c.Id == id) ?? throw new ErpAccessDeniedException();
            var (connection, _) = await catalog.ResolveAsync(id, ct);
            companyConnection = connection;
            await LoadDocumentTextCase(ct);
            // Set last, so if reading the text-case options fails, the next call loads the company
            // again.
            companyLoaded = true;
        }
        internal async Task<CompanyChoice> SirketSecAsync(int id, CancellationToken ct)
        {
            await KullaniciYukleAsync(ct);
            var companies = await YetkiliSirketlerAsync(ct);
            var selected = companies.SingleOrDefault(c => c.Id == id) ?? throw new ErpAccessDeniedException();
            // The connection is verified before the session changes, so a failed check keeps the
            // old selection.
            await catalog.VerifyCompanyConnectionAsync(id, ct);
            Context.Session.SetString("CompanyId", id.ToString());
            // Clears the cached company so the next YukleAsync loads the new session value.
            AktifSirket = null;
            companyLoaded = false;
            companyConnection = null;
            customerAccess = null;
            return selected;
        }
        internal async Task<CompanyChoice> GirisHazirlaAsync(ErpIdentity user, int companyId, string language, CancellationToken ct)
        {
            // Only "tr" is accepted.
            if (language != "tr")
                throw new ArgumentException("Dil desteklenmiyor.");
            var companies = await catalog.ListAsync(ct);
            var selected = companies.SingleOrDefault(c => c.Id == companyId);
            // Unlike YetkiliSirketlerAsync, there is no Admin bypass and no membership filter
            // here.
            if (selected is null || !await identities.CanUseCompanyAsync(user, selected.Code, ct))
                throw new ErpAccessDeniedException();
            await catalog.VerifyCompanyConnectionAsync(companyId, ct);
            // The whole session is cleared first so keys from an earlier login do not remain.
            Context.Session.Clear();
            Context.Session.SetString("CompanyId", companyId.ToString());
            Context.Session.SetString("Language", language);
            AktifKullanici = null;
            AktifSirket = null;
            userLoaded = false;
            companyLoaded = false;
            companyConnection = null;
            customerAccess = null;
            return selected;
        }
        internal async Task<CustomerAccess> CariYetkileriniYukleAsync(CancellationToken ct)
        {
            await YukleAsync(ct);
            // Cached on the instance until a reset method sets it to null; the "4-1-1" argument is
            // passed through unchanged.
            return customerAccess ??= await identities.CustomersAsync(AktifKullanici!, SirketNo, ct, "4-1-1");
        }
        internal async Task<bool> FiiliGercekBelgeYapisiAsync(CancellationToken ct)
        {
            await YukleAsync(ct);
            using var connection = SistemBaglantisiOlustur();
            await connection.OpenAsync(ct);
            using var command = new SqlCommand("SELECT GizliBelgeYapisiFiiliGercekSeklindeOlsun FROM dbo.Sirketler WHERE ID=@id", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
            command.Parameters.AddWithValue("@id", AktifSirket!.Id);
            var value = await command.ExecuteScalarAsync(ct);
            // A null or DBNull column value counts as false.
            return value is not null && value is not DBNull && Convert.ToBoolean(value);
        }
        /// <summary>
        /// These three lists stay empty until CariYetkileriniYukleAsync has run.
        /// </summary>
        internal IReadOnlyList<string> KullaniciYetkiKodlari => customerAccess?.Codes ?? Array.Empty<string>();
        internal IReadOnlyList<string> KullaniciYetkiliSirketBolumleri => customerAccess?.Departments ?? Array.Empty<string>();
        internal IReadOnlyList<short> KapaliCariTurleri => customerAccess?.HiddenTypes ?? Array.Empty<short>();
        internal SqlConnection SistemBaglantisiOlustur() => new(settings.SystemConnectionString);
        internal SqlConnection SirketBaglantisiOlustur()
        {
            // Requires a completed YukleAsync or LoadBackgroundAsync first.
            if (!companyLoaded || companyConnection == null)
                throw new CompanySelectionRequiredException();
            // Each new company connection carries the text-case options read for the active
            // company.
            return DocumentTextCase.Attach(new SqlConnection(companyConnection), documentTextCase);
        }
        internal void OturumuTemizle()
        {
            // Performs the same resets as GirisHazirlaAsync but stores no new company or language.
            Context.Session.Clear();
            AktifKullanici = null;
            AktifSirket = null;
            userLoaded = false;
            companyLoaded = false;
            companyConnection = null;
            customerAccess = null;
        }
        /// <summary>
        /// A fixed string, so logging the object never prints connection strings.
        /// </summary>
        public override string ToString() => "FormMenu (request scoped; credentials hidden)";
    }
    internal sealed record FourIntegrationContext(string Company, int CompanyId, int UserId, string UserName, CustomerAccess Access, bool CanHidden = false)
    {
        /// <summary>
        /// CanHidden is not carried into BankContext, and converting back always gives false.
        /// </summary>
        public static implicit operator BankContext(FourIntegrationContext c) => new(c.Company, c.CompanyId, c.UserId, c.UserName, c.Access);
        public static implicit operator FourIntegrationContext(BankContext c) => new(c.Company, c.CompanyId, c.UserId, c.UserName, c.Access);
    }

}

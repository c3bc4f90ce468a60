/*
 * Decides which API paths belong only to the central server, and runs the wizard that lets a
 * membership owner create a first ERP company. It also answers company and program access
 * questions for membership users. Required decides whether setup is needed, and Begin issues a
 * 30-minute cookie under Scheme. Status and Create then go through Demand, which re-checks the
 * account. Create does all its work in one serializable transaction, then signs the setup cookie
 * out. MembershipIdentityScope reads the same membership tables to answer access checks.
 */
using System.Data;
using System.Security.Claims;
using System.Globalization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// StartsWithSegments matches whole segments, so "/api/users" covers "/api/users/5" but not
/// "/api/usersx". The licensing and automatic-updates exemptions compare exact paths, so
/// "/api/licensing/summary/x" is still central-only.
/// </summary>
internal static class MembershipBoundaryPolicy
{
    internal static bool CentralOnly(PathString path) =>
        path.StartsWithSegments("/api/users") ||
        path.StartsWithSegments("/api/settings/trusted-login-ips") ||
        path.StartsWithSegments("/api/business-hours") ||
        path.StartsWithSegments("/api/system-operator/codes") ||
        (path.StartsWithSegments("/api/licensing") &&
            path != "/api/licensing/summary") ||
        path.StartsWithSegments("/api/crm/meeting-company") ||
        (path.StartsWithSegments("/api/automatic-updates") &&
            path != "/api/automatic-updates/login-notice" &&
            path != "/api/automatic-updates/acknowledge-notice");
}

internal sealed record MembershipCompanyInput(
    int Year, string Name, string Title, string TaxNumber, string TaxOffice)
{
    /// <summary>
    /// Logging or interpolating the record prints only this fixed text, so the name, title and tax
    /// fields stay out of logs.
    /// </summary>
    public override string ToString() =>
        "Web App membership company setup (private fields hidden)";
}

/// <summary>
/// When installation is null, Demand skips the first-install check entirely.
/// </summary>
internal sealed class MembershipCompanySetup(
    MembershipStore store,
    CompanyDefaultsProvisioner defaults,
    CompanyDefinitionCatalog fields,
    FirstInstallCatalog catalog,
    MembershipPackagePrograms packages,
    ErpIdentityService identities,
    FirstInstallStore? installation = null)
{
    /// <summary>
    /// One scheme name is shared by the sign-in in Begin, the fallback authentication in Demand and
    /// the sign-out at the end of Create.
    /// </summary>
    internal const string Scheme = "MembershipCompanySetup";

    /// <summary>
    /// Returns true only for an owner whose membership company has ErpSetupCompleted=0 and no
    /// linked ERP company. For a non-owner, &amp;&amp; short-circuits, so a connection is opened
    /// but no query runs.
    /// </summary>
    internal async Task<bool> Required(
        MembershipAccount account, CancellationToken ct)
    {
        await using var c = await store.Connect(ct);
        return account.Owner && (await store.Rows(c, null,
            "SELECT Id FROM dbo.WebMembershipCompany m " +
            "WHERE m.Id=@id AND m.ErpSetupCompleted=0 " +
            "AND NOT EXISTS(SELECT 1 FROM dbo.WebMembershipErpCompany e " +
            "              WHERE e.CompanyId=m.Id)",
            ct, ("@id", account.CompanyId))).Count == 1;
    }

    /// <summary>
    /// Signs in a separate principal carrying only the account id and stamp. ExpiresUtc with
    /// AllowRefresh=false gives a fixed 30-minute window that activity does not extend.
    /// </summary>
    internal async Task Begin(
        HttpContext context, MembershipAccount account,
        CancellationToken ct) => await context.SignInAsync(Scheme,
        new ClaimsPrincipal(new ClaimsIdentity([
            new Claim("membershipAccount", account.Id.ToString()),
            new Claim("membershipStamp", account.Stamp.ToString("D"))]
            , Scheme)),
        new AuthenticationProperties
        { ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(30), AllowRefresh = false });

    /// <summary>
    /// EndsOn is compared with strict &lt;, so an account ending today still passes. An overdue
    /// payment fails regardless of date.
    /// </summary>
    private static void Term(MembershipAccount account)
    {
        if (account.PaymentOverdue ||
            account.EndsOn < MembershipService.Today())
        {
            throw new CardRuleException(
                "Üyelik hesabı kilitli. Üyelik süresi ve ödeme durumunu kontrol edin.",
                403, null);
        }
    }

    private async Task<MembershipAccount> Demand(
        HttpContext context, CancellationToken ct)
    {
        var principal = context.User;
        // Claims from the normal sign-in win. Only when the current user lacks a membershipAccount
        // claim is the setup cookie read, and a missing principal there means access denied.
        if (!principal.HasClaim(c =>
            c.Type == "membershipAccount"))
        {
            var authenticated = await context.AuthenticateAsync(
                Scheme);
            principal = authenticated.Principal
                ?? throw new ErpAccessDeniedException();
        }
        var account = await MembershipService.ResolveCurrent(
            store, principal, ct);
        // Only an owner already linked to an ERP user may run the wizard.
        if (!account.Owner || account.ErpUserId is null)
        {
            throw new ErpAccessDeniedException();
        }
        Term(account);
        // The term check runs before the installation refresh. When a first install is still
        // pending, the wizard answers 409 rather than creating a company beside it.
        if (installation != null)
        {
            await installation.Refresh(ct);
            if (installation.Required)
            {
                throw new CardRuleException(
                    "Önce platformun ilk kurulumunu ERP " +
                    "yöneticisiyle tamamlayın.", 409, null);
            }
        }
        return account;
    }

    /// <summary>
    /// Collects every company code already used in the three tables, with UNION removing
    /// duplicates. The third table lives in the business database, named through
    /// FirstInstallCatalog.Q. Inside a transaction, UPDLOCK,HOLDLOCK keep the read rows locked
    /// until commit, so a concurrent setup cannot take the same code between this read and the
    /// insert. Without a transaction the read is unlocked.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> UsedCodes(
        SqlConnection c, SqlTransaction? tx, CancellationToken ct)
    {
        var lock_ = tx == null ? "" :
            " WITH(UPDLOCK,HOLDLOCK)";
        var business = FirstInstallCatalog.Q(
            defaults.BusinessDatabase) + ".dbo.";
        return store.Rows(c, tx, $"SELECT SirketKodu FROM dbo.Sirketler{lock_} " +
            $"UNION SELECT SirketKodu FROM dbo.Bolumler{lock_} " +
            $"UNION SELECT SirketKodu FROM {business}MalzemeAmbarlari{lock_}", ct);
    }

    /// <summary>
    /// Trims each code and compares case-insensitively, then tries "001", "002" and so on up to
    /// count+1. Example: codes {"001","002","ABC"} give count 3, the loop tries 001, 002, 003 and
    /// returns "003". A null code becomes "", and values from 1000 up format with four digits.
    /// </summary>
    private static string NextCode(
        IEnumerable<Dictionary<string, object?>> rows)
    {
        var codes = rows.Select(r =>
            (Convert.ToString(r["SirketKodu"]) ?? "")
            .Trim()).ToHashSet(
            StringComparer.OrdinalIgnoreCase);
        for (var value = 1; value <= codes.Count + 1; value += 1)
        {
            var code = value.ToString(
                "D3", CultureInfo.InvariantCulture);
            if (!codes.Contains(code))
            {
                return code;
            }
        }
        throw new InvalidOperationException(
            "Şirket kodu üretilemedi.");
    }

    /// <summary>
    /// Supplies defaults for the wizard form. NextCode here is read without locks, so the code
    /// Create finally assigns may differ. Single() throws if the membership company row is missing.
    /// Required opens its own second connection.
    /// </summary>
    internal async Task<object> Status(
        HttpContext context, CancellationToken ct)
    {
        var account = await Demand(context, ct);
        await using var c = await store.Connect(ct);
        var company = (await store.Rows(c, null,
            "SELECT Title,TaxOffice,TaxNumber " +
            "FROM dbo.WebMembershipCompany WHERE Id=@id",
            ct, ("@id", account.CompanyId))).Single();
        return new
        {
            SetupRequired = await Required(account, ct),
            HasErpCompany = (await store.Companies(
                account.Id, account.CompanyId, true, ct)).Count > 0,
            NextCode = NextCode(await UsedCodes(c, null, ct)),
            Year = FirstInstallStore.CurrentYear,
            Template = "Yeni Şirket",
            Title = company["Title"],
            TaxOffice = company["TaxOffice"],
            TaxNumber = company["TaxNumber"],
            Branch = "0 · Merkez",
            Warehouse = "0 · Merkez",
            PendingDesigns = catalog.Data.MissingDesigns.Select(
                x => x.MissingLabel).ToArray()
        };
    }

    internal async Task<object> Create(
        HttpContext context, MembershipCompanyInput input,
        CancellationToken ct)
    {
        var account = await Demand(context, ct);
        var name = MembershipStore.Text(
            input.Name, 200, "Şirket adı", true);
        var title = MembershipStore.Text(
            input.Title, 200, "Ticari unvan", true);
        // 1753–9999 is the range of SQL Server's datetime type.
        if (input.Year is < 1753 or > 9999)
        {
            throw new CardRuleException(
                "Yıl SQL tarih aralığında olmalıdır (1753–9999).",
                400, null);
        }
        await using var c = await store.Connect(ct);
        // If anything below throws before CommitAsync, disposing the uncommitted transaction rolls
        // back every insert made so far.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        await FirstInstallCatalog.Lock(c, tx, 35, ct);
        // Re-reads the owner under update locks and requires the security stamp and ERP user to
        // still match what Demand saw. A change in between yields no row and access denied.
        var rows = await store.Rows(c, tx,
            "SELECT a.Id,m.Active,m.PaymentOverdue,m.EndsOn,m.Package,m.ErpSetupCompleted " +
            "FROM dbo.WebMembershipAccount a WITH(UPDLOCK,HOLDLOCK) " +
            "JOIN dbo.WebMembershipCompany m WITH(UPDLOCK,HOLDLOCK) ON m.Id=a.CompanyId " +
            "JOIN dbo.Kullanicilar u WITH(UPDLOCK,HOLDLOCK) ON u.ID=a.ErpUserId " +
            "WHERE a.Id=@id AND a.CompanyId=@company AND a.Owner=1 AND a.Active=1 " +
            "AND a.EmailVerified=1 AND a.SecurityStamp=@stamp AND a.ErpUserId=@user",
            ct, ("@id", account.Id), ("@company", account.CompanyId),
            ("@stamp", account.Stamp), ("@user", account.ErpUserId));
        var owner = rows.SingleOrDefault() ??
            throw new ErpAccessDeniedException();
        // A null EndsOn fails the DateTime pattern and so does not lock the account here. Unlike
        // Term, this also checks the membership's Active flag.
        if (owner["Active"] is not true ||
            owner["PaymentOverdue"] is true ||
            (owner["EndsOn"] is DateTime endsOn &&
            DateOnly.FromDateTime(endsOn) <
            MembershipService.Today()))
        {
            throw new ErpAccessDeniedException();
        }
        var linkedRows = await store.Rows(c, tx,
            "SELECT ErpCompanyId FROM dbo.WebMembershipErpCompany " +
            "WITH(UPDLOCK,HOLDLOCK) WHERE CompanyId=@id",
            ct, ("@id", account.CompanyId));
        // A repeated submit after a successful link commits the locks and returns the existing
        // company instead of creating a second one.
        if (linkedRows.Count > 0)
        {
            await tx.CommitAsync(ct);
            return new
            {
                AlreadyLinked = true,
                ErpCompanyId = Convert.ToInt32(
                    linkedRows[0]["ErpCompanyId"]),
                MissingDesigns = Array.Empty<string>(),
                Message = "Şirket zaten bağlı. Yeni şirket oluşturulmadı."
            };
        }
        // Setup already marked complete but with no link left is refused with 403 rather than
        // rerun.
        if (owner["ErpSetupCompleted"] is true)
        {
            throw new CardRuleException(
                "İlk şirket kurulumu tamamlanmış. Çoklu kullanım hesabının " +
                "yeni şirket oluşturma yetkisi yoktur.", 403, null);
        }
        var code = NextCode(await UsedCodes(c, tx, ct));
        var actor = await identities.FindAsync(
            account.ErpUserId.Value, ct) ??
            throw new ErpAccessDeniedException();
        var result = await defaults.Create(c, tx,
            new FirstCompanyDefinition(
                code, input.Year, name, title,
                input.TaxNumber, input.TaxOffice),
            actor, fields, ct, "MembershipSetup");
        // Links the new ERP company to the membership and to this account. It grants the user
        // every department created under the new code, then makes company code and department '0'
        // the user's active choice.
        await store.Execute(c, tx,
            "INSERT dbo.WebMembershipErpCompany" +
            "(CompanyId,ErpCompanyId) VALUES(@company,@erp); " +
            "INSERT dbo.WebMembershipAccountCompany" +
            "(AccountId,ErpCompanyId) VALUES(@account,@erp); " +
            "INSERT dbo.KullaniciBolumYetki(KullaniciId,BolumId,SirketNo,BolumNo,YetkiVar) " +
            "SELECT @user,ID,SirketKodu,BolumKodu,1 FROM dbo.Bolumler WHERE SirketKodu=@code; " +
            "UPDATE dbo.Kullanicilar SET AktifSirket=@code,AktifBolum=N'0' WHERE ID=@user;",
            ct, ("@company", account.CompanyId), ("@erp", result.CompanyId),
            ("@account", account.Id), ("@user", actor.Id), ("@code", code));
        // Marks setup done so Required turns false, and gives the ERP user administrator rights.
        await store.Execute(c, tx,
            "UPDATE dbo.WebMembershipCompany " +
            "SET ErpSetupCompleted=1 WHERE Id=@company; " +
            "UPDATE dbo.Kullanicilar SET AdminYetki=1 WHERE ID=@user",
            ct, ("@company", account.CompanyId), ("@user", actor.Id));
        // Grants full read, add, edit and delete rights for each program of the stored package.
        // The IF NOT EXISTS keeps rights that already exist and avoids duplicates.
        foreach (var program in packages.Programs(
            Convert.ToInt32(owner["Package"])))
        {
            await store.Execute(c, tx,
                "IF NOT EXISTS(SELECT 1 FROM dbo.KullaniciYetkileri " +
                "WHERE KullaniciId=@user AND Program=@program) INSERT dbo." +
                "KullaniciYetkileri(KullaniciId,Program,Oku,Ekle,Duzenle,Cikar) " +
                "VALUES(@user,@program,1,1,1,1)", ct,
                ("@user", actor.Id), ("@program", program));
        }

        await SqlRecordWriter.Write(c, tx, "Log", "Id", 0,
            new Dictionary<string, object?>
            {
                ["Tarih"] = DateTime.Now,
                ["Header"] = "Web App · Üyelik Şirket Sihirbazı",
                ["Details"] = "Web App · Şirket, bölüm 0 Merkez, ambar 0 " +
                    "Merkez, standart döviz, numara şablonları, dizaynlar ve " +
                    "üyelik bağlantısı oluşturuldu.",
                ["KullaniciId"] = actor.Id,
                ["KullaniciAdiSoyadi"] = WebAppAudit.UserLabel(
                    actor.DisplayName),
                ["SirketKodu"] = code,
                ["KayitId"] = result.CompanyId,
                ["Ekleme"] = true
            }, 35, ct);
        await store.Audit(c, tx, account.Id, account.CompanyId,
            "Standart şirket sihirbazı tamamlandı",
            result.CompanyId, ct);
        await tx.CommitAsync(ct);
        // The setup cookie is dropped only after commit. The user then signs in through the normal
        // membership login, as the returned message says.
        await context.SignOutAsync(Scheme);
        return new
        {
            result.CompanyId,
            result.Code,
            result.DesignCount,
            result.WebDesignCount,
            result.MissingDesigns,
            Message = "Şirket ve standart ayarlar hazırlandı. Üyelik hesabınızla giriş yapabilirsiniz."
        };
    }
}

internal sealed partial class MembershipConfiguration
{
    internal bool Active { get; }
    internal string AdminPasswordHash { get; }
    internal string PaymentUrl { get; }
    /// <summary>
    /// The constructor is private, so instances can only be built from inside this class.
    /// PaymentUrl defaults to an empty string.
    /// </summary>
    private MembershipConfiguration(
        bool active, string adminPasswordHash, string paymentUrl = "")
    {
        Active = active;
        AdminPasswordHash = adminPasswordHash;
        PaymentUrl = paymentUrl;
    }
    /// <summary>
    /// Shows Active but never the password hash or payment URL.
    /// </summary>
    public override string ToString() =>
        $"MembershipConfiguration (Active={Active}; credentials hidden)";
}

/// <summary>
/// Answers per-request access checks for an ERP user from the membership tables. Each call opens
/// its own connection.
/// </summary>
internal sealed class MembershipIdentityScope(
    MembershipStore store,
    MembershipPackagePrograms packages,
    IHttpContextAccessor accessor)
    : IMembershipIdentityScope
{
    /// <summary>
    /// Requires an active, email-verified account in an active membership, mapped to an ERP company
    /// with the given code. Owners see every linked company, and other accounts only those granted
    /// in WebMembershipAccountCompany.
    /// </summary>
    public async Task<bool> Company(
        int user, string company, CancellationToken ct)
    {
        await using var c = await store.Connect(ct);
        var rows = await store.Rows(c, null,
            "SELECT a.Id FROM dbo.WebMembershipAccount a " +
            "JOIN dbo.WebMembershipCompany m ON m.Id=a.CompanyId " +
            "JOIN dbo.WebMembershipErpCompany e ON e.CompanyId=m.Id " +
            "JOIN dbo.Sirketler s ON s.ID=e.ErpCompanyId " +
            "WHERE a.ErpUserId=@user AND a.Active=1 AND a.EmailVerified=1 " +
            "AND m.Active=1 AND s.SirketKodu=@code AND (a.Owner=1 " +
            "OR EXISTS(SELECT 1 FROM dbo.WebMembershipAccountCompany ac " +
            "          WHERE ac.AccountId=a.Id AND ac.ErpCompanyId=e.ErpCompanyId))",
            ct, ("@user", user), ("@code", company));
        return rows.Count > 0;
    }

    public async Task<bool> Program(
        int user, string program, CancellationToken ct)
    {
        await using var c = await store.Connect(ct);
        var rows = await store.Rows(c, null,
            "SELECT m.Package FROM dbo.WebMembershipAccount a " +
            "JOIN dbo.WebMembershipCompany m ON m.Id=a.CompanyId " +
            "WHERE a.ErpUserId=@user AND a.Active=1 AND a.EmailVerified=1 " +
            "AND m.Active=1", ct, ("@user", user));
        // SingleOrDefault throws if the user has more than one active account row. No row returns
        // false before the delegation list is consulted.
        var license = rows.SingleOrDefault();
        if (license == null)
        {
            return false;
        }
        var package = Convert.ToInt32(license["Package"]);
        var principal = accessor.HttpContext?.User;
        // A delegation list overrides the package entirely, both its grants and its absences.
        var delegated = MailReportDelegation.Programs(user);
        if (delegated != null)
        {
            return delegated.Contains(program);
        }
        // A package claim replaces the stored package only when the current request's erpUserId
        // claim names this same user. Example: stored package 2 and claim "3" for user 7 checking
        // user 7 give package 3's programs. The same check for another user keeps 2.
        if (principal?.FindFirst("erpUserId")?.Value == user.ToString() &&
            int.TryParse(principal.FindFirst(
                "webLicensePackage")?.Value, out var current))
        {
            package = current;
        }
        return packages.Programs(package).Contains(program);
    }
}

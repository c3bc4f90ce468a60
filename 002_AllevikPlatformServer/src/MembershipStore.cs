/*
 * MembershipStore reads and writes web membership accounts, their membership companies and the
 * links to ERP companies in SQL Server. Connect opens a connection from the system connection
 * string. Rows and Execute run parameterized commands on it with the configured timeout,
 * optionally inside a caller's transaction, and Audit adds a row to WebMembershipAudit inside that
 * same transaction. The write paths (Register, SaveCompany) check and write under one serializable
 * transaction with UPDLOCK/HOLDLOCK reads, so two concurrent writers cannot both pass a check.
 * Setup runs under an application lock instead. The static Email and Text validators run before
 * any connection opens and reject bad input with a 400 CardRuleException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed class MembershipStore
{
    private readonly ErpDatabaseSettings settings;
    /// <summary>
    /// Optional; when null, SaveCompany keeps users' program permissions and only rewrites company
    /// and ERP links.
    /// </summary>
    private readonly MembershipPackagePrograms packages;
    public MembershipStore(ErpDatabaseSettings settings, MembershipPackagePrograms packages = null) { this.settings = settings; this.packages = packages; }
    /// <summary>
    /// The caller owns the returned open connection and must dispose it; if opening fails or is
    /// cancelled, the connection is disposed before the exception is rethrown.
    /// </summary>
    internal async Task<SqlConnection> Connect(CancellationToken ct)
    {
        var c = new SqlConnection(settings.SystemConnectionString);
        try { await c.OpenAsync(ct); return c; } catch { await c.DisposeAsync(); throw; }
    }
    /// <summary>
    /// Hands the statement, the configured timeout and the named parameters to SqlRowReader.Read;
    /// the tx argument may be null for reads outside a transaction.
    /// </summary>
    internal Task<List<Dictionary<string, object>>> Rows(SqlConnection c, SqlTransaction tx, string sql, CancellationToken ct, params (string Name, object Value)[] args) => SqlRowReader.Read(c, tx, sql, settings.CommandTimeoutSeconds, ct, args);
    /// <summary>
    /// A null parameter value is sent as DBNull.Value, so optional values such as a missing phone
    /// or date are stored as SQL NULL.
    /// </summary>
    internal async Task Execute(SqlConnection c, SqlTransaction tx, string sql, CancellationToken ct, params (string Name, object Value)[] args) { using var q = new SqlCommand(sql, c, tx) { CommandTimeout = settings.CommandTimeoutSeconds }; foreach (var a in args) q.Parameters.AddWithValue(a.Name, a.Value ?? DBNull.Value); await q.ExecuteNonQueryAsync(ct); }
    /// <summary>
    /// Actor, company and target may each be null, as in Setup; the row is written in the caller's
    /// transaction and is rolled back with it.
    /// </summary>
    internal Task Audit(SqlConnection c, SqlTransaction tx, int? actor, int? company, string action, int? target, CancellationToken ct)
        => Execute(c, tx, "INSERT dbo.WebMembershipAudit(AccountId,CompanyId,Action,TargetId) VALUES(@actor,@company,@action,@target)", ct, ("@actor", actor), ("@company", company), ("@action", action), ("@target", target));
    internal static string Email(string value) { value = (value ?? "").Trim(); if (value is not { Length: >= 3 and <= 254 } || value.Any(c => c is '\n' or '\r') || !MailAddress.TryCreate(value, out var mail) || mail.Address != value) throw new Application.CardRuleException("Geçerli e-posta adresi girin.", 400); return value; }
    /// <summary>
    /// Null becomes empty and the value is trimmed before the length check. Because &amp;&amp;
    /// binds tighter than ||, an empty value fails only when required; for example, "   " with
    /// required=false returns "".
    /// </summary>
    internal static string Text(string value, int max, string label, bool required = true) { value = (value ?? "").Trim(); if (value.Length > max || required && value.Length == 0) throw new Application.CardRuleException(label + " alanını kontrol edin.", 400); return value; }
    internal async Task<MembershipAccount> Account(int id, CancellationToken ct) => await Find("a.Id=@key", id, ct);
    /// <summary>
    /// The address is validated first and uppercased with the invariant culture, matching how
    /// Register fills NormalizedEmail; an invalid address throws instead of returning null.
    /// </summary>
    internal async Task<MembershipAccount> ByEmail(string email, CancellationToken ct) => await Find("a.NormalizedEmail=@key", Email(email).ToUpperInvariant(), ct);
    private async Task<MembershipAccount> Find(string predicate, object key, CancellationToken ct)
    {
        using var c = await Connect(ct);
        var rows = await Rows(c, null, "SELECT a.*,m.Active CompanyActive,m.Package,m.StartsOn,m.EndsOn,m.PaymentOverdue FROM dbo.WebMembershipAccount a JOIN dbo.WebMembershipCompany m ON m.Id=a.CompanyId WHERE " + predicate, ct, ("@key", key));
        var r = rows.SingleOrDefault();
        if (r is null) return null;
        // Bit columns are read with "is true", so a NULL counts as false; StartsOn and EndsOn
        // become DateOnly only when they hold a DateTime, otherwise null.
        return new(Convert.ToInt32(r["Id"]), Convert.ToInt32(r["CompanyId"]), (string)r["Email"], (string)r["Name"], r["Phone"] as string, (string)r["PasswordHash"], r["EmailVerified"] is true, r["PhoneVerified"] is true, r["Owner"] is true, r["Active"] is true, r["ErpUserId"] is null ? null : Convert.ToInt32(r["ErpUserId"]), (Guid)r["SecurityStamp"], r["CompanyActive"] is true, Convert.ToInt32(r["Package"]), r["StartsOn"] is DateTime s ? DateOnly.FromDateTime(s) : null, r["EndsOn"] is DateTime e ? DateOnly.FromDateTime(e) : null, r["PaymentOverdue"] is true);
    }
    /// <summary>
    /// All fields are validated, the phone is normalized and the password is hashed before any
    /// connection opens, so invalid input never starts a transaction.
    /// </summary>
    internal async Task<int> Register(MembershipRegistration input, CancellationToken ct)
    {
        var email = Email(input.Email); var name = Text(input.Name, 150, "Ad soyad"); var title = Text(input.Title, 200, "Ticari unvan"); var office = Text(input.TaxOffice, 100, "Vergi dairesi"); var tax = Text(input.TaxNumber, 20, "Vergi numarası"); var address = Text(input.Address, 1000, "Fatura adresi");
        string phone = string.IsNullOrWhiteSpace(input.Phone) ? null : WebLoginCodeTransport.Phone(input.Phone); var hash = MembershipPassword.Hash(input.Password);
        using var c = await Connect(ct); using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // UPDLOCK and HOLDLOCK under Serializable lock the matching key range until commit. A
        // second registration with the same email or phone waits here instead of also finding no
        // row. The phone clause matches only when a phone was given.
        var existing = await Rows(c, tx, "SELECT Id FROM dbo.WebMembershipAccount WITH(UPDLOCK,HOLDLOCK) WHERE NormalizedEmail=@email OR (@phone IS NOT NULL AND Phone=@phone)", ct, ("@email", email.ToUpperInvariant()), ("@phone", phone));
        if (existing.Count > 0) throw new Application.CardRuleException("Bu e-posta veya telefon ile hesap zaten bulunuyor.", 409);
        // The membership company is inserted first with Package 0, and its Id is used as the
        // account's CompanyId. The company stores a missing phone as an empty string, while the
        // account stores it as NULL.
        var company = Convert.ToInt32((await Rows(c, tx, "INSERT dbo.WebMembershipCompany(Title,TaxOffice,TaxNumber,Address,Phone,Package) OUTPUT INSERTED.Id VALUES(@title,@office,@tax,@address,@phone,0)", ct, ("@title", title), ("@office", office), ("@tax", tax), ("@address", address), ("@phone", phone ?? ""))).Single()["Id"]);
        // The registering account is created as the company owner (Owner=1), keyed by the
        // uppercased email.
        var id = Convert.ToInt32((await Rows(c, tx, "INSERT dbo.WebMembershipAccount(CompanyId,Email,NormalizedEmail,Name,Phone,PasswordHash,Owner) OUTPUT INSERTED.Id VALUES(@company,@email,@normalized,@name,@phone,@hash,1)", ct, ("@company", company), ("@email", email), ("@normalized", email.ToUpperInvariant()), ("@name", name), ("@phone", phone), ("@hash", hash))).Single()["Id"]);
        // The new account is both actor and target of the audit row. Commit comes last, so a
        // failure in any insert leaves neither the company nor the account behind.
        await Audit(c, tx, id, company, "Üyelik oluşturuldu", id, ct); await tx.CommitAsync(ct); return id;
    }
    /// <summary>
    /// Owners get every ERP company linked to their membership company. Other accounts get only
    /// their own assignments in WebMembershipAccountCompany that are still linked to that company.
    /// Both parameters are always bound even when the chosen query ignores one, and the result is
    /// empty when nothing matches.
    /// </summary>
    internal async Task<HashSet<int>> Companies(int account, int company, bool owner, CancellationToken ct)
    {
        using var c = await Connect(ct);
        var rows = await Rows(c, null, owner ? "SELECT ErpCompanyId FROM dbo.WebMembershipErpCompany WHERE CompanyId=@company" : "SELECT e.ErpCompanyId FROM dbo.WebMembershipAccountCompany a JOIN dbo.WebMembershipErpCompany e ON e.ErpCompanyId=a.ErpCompanyId AND e.CompanyId=@company WHERE a.AccountId=@account", ct, ("@company", company), ("@account", account));
        return rows.Select(r => Convert.ToInt32(r["ErpCompanyId"])).ToHashSet();
    }
    internal async Task Setup(CancellationToken ct)
    {
        using var c = await Connect(ct); using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        // The setup script is embedded in the assembly; if the resource is missing, Setup throws
        // before touching the database.
        using var stream = typeof(MembershipStore).Assembly.GetManifestResourceStream("Allevik.Database.055-WebMembership.sql") ?? throw new InvalidOperationException("Üyelik kurulum betiği bulunamadı.");
        using var reader = new System.IO.StreamReader(stream);
        // sp_getapplock takes an exclusive lock owned by the transaction, so it is released at
        // commit or rollback. A concurrent Setup waits up to 30000 ms, and a negative result
        // raises error 51090, which aborts this run.
        await Execute(c, tx, "DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=N'Web App:MembershipSetup',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=30000; IF @r<0 THROW 51090,N'Membership setup busy',1;", ct);
        // The whole script text is sent as a single command in the same transaction as the lock.
        await Execute(c, tx, await reader.ReadToEndAsync(ct), ct);
        // After the script, ERP users linked to owner accounts get AdminYetki=1, and every
        // membership company with at least one ERP link is marked ErpSetupCompleted.
        await Execute(c, tx, "UPDATE u SET AdminYetki=1 FROM dbo.Kullanicilar u JOIN dbo.WebMembershipAccount a ON a.ErpUserId=u.ID WHERE a.Owner=1; UPDATE m SET ErpSetupCompleted=1 FROM dbo.WebMembershipCompany m WHERE EXISTS(SELECT 1 FROM dbo.WebMembershipErpCompany e WHERE e.CompanyId=m.Id)", ct);
        await Audit(c, tx, null, null, "Üyelik tabloları ve kurucu admin yetkileri hazırlandı", null, ct); await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Four independent reads share one connection without a transaction, and are returned as one
    /// anonymous object with the lists companies, accounts, erps and erpCompanies.
    /// </summary>
    internal async Task<object> AdminList(CancellationToken ct)
    {
        using var c = await Connect(ct);
        // CONVERT style 1 renders Version as 0x-prefixed hex text; this is the token SaveCompany
        // expects back in input.Version.
        var companies = await Rows(c, null, "SELECT Id,Title,TaxOffice,TaxNumber,Address,Phone,Package,Active,StartsOn,EndsOn,PaymentOverdue,CreatedAt,CONVERT(varchar(18),Version,1) Version FROM dbo.WebMembershipCompany ORDER BY Id DESC", ct);
        var accounts = await Rows(c, null, "SELECT Id,CompanyId,Email,Name,Phone,EmailVerified,PhoneVerified,Owner,Active,ErpUserId,CreatedAt FROM dbo.WebMembershipAccount ORDER BY CompanyId,Owner DESC,Id", ct);
        var erps = await Rows(c, null, "SELECT CompanyId,ErpCompanyId FROM dbo.WebMembershipErpCompany ORDER BY CompanyId,ErpCompanyId", ct);
        var erpCompanies = await Rows(c, null, "SELECT ID Id,SirketKodu Code,Adi Name,[Yıl] Year FROM dbo.Sirketler ORDER BY [Yıl] DESC,SirketKodu", ct);
        return new { companies, accounts, erps, erpCompanies };
    }
    internal async Task SaveCompany(MembershipCompanyEdit input, CancellationToken ct)
    {
        // Rejects a non-positive Id, a Package outside 0 to 2, a null or over-1000 ERP list,
        // duplicate ERP ids and a start date after the end date. For example, [5,5] fails because
        // Distinct gives 1 instead of 2. A null date makes the comparison false, so open-ended
        // ranges pass.
        if (input.Id <= 0 || input.Package is < 0 or > 2 || input.ErpCompanyIds is null || input.ErpCompanyIds.Length > 1000 || input.ErpCompanyIds.Distinct().Count() != input.ErpCompanyIds.Length || input.StartsOn > input.EndsOn) throw new Application.CardRuleException("Üyelik şirketi bilgileri geçersiz.", 400);
        var title = Text(input.Title, 200, "Ticari unvan"); var office = Text(input.TaxOffice, 100, "Vergi dairesi"); var tax = Text(input.TaxNumber, 20, "Vergi numarası"); var address = Text(input.Address, 1000, "Fatura adresi"); var phone = Text(input.Phone, 30, "Telefon", false);
        using var c = await Connect(ct); using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The company row stays locked until commit; a missing company gives a 404.
        var current = (await Rows(c, tx, "SELECT CONVERT(varchar(18),Version,1) Version FROM dbo.WebMembershipCompany WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id", ct, ("@id", input.Id))).SingleOrDefault() ?? throw new Application.CardRuleException("Üyelik şirketi bulunamadı.", 404);
        // Optimistic concurrency: the stored version must equal the client's token, ignoring case,
        // or a 409 asks the user to reload the list.
        if (!string.Equals(Convert.ToString(current["Version"]), input.Version, StringComparison.OrdinalIgnoreCase)) throw new Application.CardRuleException("Kayıt değişmiş. Listeyi yenileyin.", 409);
        foreach (var erp in input.ErpCompanyIds)
        {
            // Each ERP company must exist; HOLDLOCK keeps that row in place until commit.
            if ((await Rows(c, tx, "SELECT ID FROM dbo.Sirketler WITH(HOLDLOCK) WHERE ID=@id", ct, ("@id", erp))).Count != 1) throw new Application.CardRuleException("ERP şirketi bulunamadı.", 400);
            // An ERP company may be linked to only one membership company, so a link held by
            // another membership company gives a 409.
            if ((await Rows(c, tx, "SELECT CompanyId FROM dbo.WebMembershipErpCompany WITH(UPDLOCK,HOLDLOCK) WHERE ErpCompanyId=@id AND CompanyId<>@company", ct, ("@id", erp), ("@company", input.Id))).Count > 0) throw new Application.CardRuleException("ERP şirketi başka bir üyelik şirketine bağlı.", 409);
        }
        // Dates are stored at midnight, and null dates become NULL.
        await Execute(c, tx, "UPDATE dbo.WebMembershipCompany SET Title=@title,TaxOffice=@office,TaxNumber=@tax,Address=@address,Phone=@phone,Package=@package,Active=@active,StartsOn=@start,EndsOn=@end,PaymentOverdue=@overdue WHERE Id=@id", ct, ("@id", input.Id), ("@title", title), ("@office", office), ("@tax", tax), ("@address", address), ("@phone", phone), ("@package", input.Package), ("@active", input.Active), ("@start", input.StartsOn?.ToDateTime(TimeOnly.MinValue)), ("@end", input.EndsOn?.ToDateTime(TimeOnly.MinValue)), ("@overdue", input.PaymentOverdue));
        // The ERP links are replaced as a whole. An empty ErpCompanyIds removes every link of the
        // company.
        await Execute(c, tx, "DELETE dbo.WebMembershipErpCompany WHERE CompanyId=@id", ct, ("@id", input.Id));
        foreach (var erp in input.ErpCompanyIds) await Execute(c, tx, "INSERT dbo.WebMembershipErpCompany(CompanyId,ErpCompanyId) VALUES(@company,@id)", ct, ("@company", input.Id), ("@id", erp));
        // ErpSetupCompleted is only ever set here, never cleared, even when no links remain. The
        // owners' ERP users are given AdminYetki=1 again.
        await Execute(c, tx, "UPDATE dbo.WebMembershipCompany SET ErpSetupCompleted=1 WHERE Id=@company AND EXISTS(SELECT 1 FROM dbo.WebMembershipErpCompany WHERE CompanyId=@company); UPDATE u SET AdminYetki=1 FROM dbo.Kullanicilar u JOIN dbo.WebMembershipAccount a ON a.ErpUserId=u.ID WHERE a.CompanyId=@company AND a.Owner=1", ct, ("@company", input.Id));
        // Drops account-level ERP assignments of this company's users for ERP companies that are
        // no longer linked.
        await Execute(c, tx, "DELETE a FROM dbo.WebMembershipAccountCompany a JOIN dbo.WebMembershipAccount u ON u.Id=a.AccountId WHERE u.CompanyId=@company AND NOT EXISTS(SELECT 1 FROM dbo.WebMembershipErpCompany e WHERE e.CompanyId=u.CompanyId AND e.ErpCompanyId=a.ErpCompanyId)", ct, ("@company", input.Id));
        // Deletes KullaniciBolumYetki rows of the company's ERP users whose SirketNo no longer
        // matches the SirketKodu of any linked ERP company.
        await Execute(c, tx, "DELETE d FROM dbo.KullaniciBolumYetki d JOIN dbo.WebMembershipAccount a ON a.ErpUserId=d.KullaniciId WHERE a.CompanyId=@company AND NOT EXISTS(SELECT 1 FROM dbo.WebMembershipErpCompany e JOIN dbo.Sirketler s ON s.ID=e.ErpCompanyId WHERE e.CompanyId=a.CompanyId AND s.SirketKodu=d.SirketNo)", ct, ("@company", input.Id));
        if (packages is not null)
        {
            // The programs allowed for the new package; permissions outside it are pruned below.
            var allowed = packages.Programs(input.Package);
            var programs = await Rows(c, tx, "SELECT p.Id,p.Program FROM dbo.KullaniciYetkileri p JOIN dbo.WebMembershipAccount a ON a.ErpUserId=p.KullaniciId WHERE a.CompanyId=@company", ct, ("@company", input.Id));
            // Each KullaniciYetkileri row whose Program is not allowed is deleted one by one, and
            // a NULL Program is compared as an empty string.
            foreach (var p in programs.Where(g => !allowed.Contains(Convert.ToString(g["Program"]) ?? ""))) await Execute(c, tx, "DELETE dbo.KullaniciYetkileri WHERE Id=@id", ct, ("@id", p["Id"]));
        }
        // The audit row has no actor and targets the membership company. Commit applies the
        // update, the link rewrite and all pruning together.
        await Audit(c, tx, null, input.Id, "Üyelik şirketi ve ERP bağlantıları güncellendi", input.Id, ct); await tx.CommitAsync(ct);
    }
}

/*
 * Manages a company's web membership accounts and keeps a matching ERP user, with its company and
 * program rights, for each account. Program codes come from the navigation XML. List gives an
 * owner a read-only view of their company's accounts and grants. Save checks the input, locks the
 * rows it depends on, inserts or updates the account, calls Provision to make sure an ERP user is
 * linked, and then replaces that user's rights, all in one serializable transaction. Provision
 * must run on the caller's connection and transaction.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Security.Cryptography;
using System.Xml.Linq;


namespace Allevik.Platform.Server;

internal sealed class MembershipUsers(
    MembershipStore store, LegacyPasswordVerifier crypto,
    IWebHostEnvironment environment, MembershipPackagePrograms packages
)
{
    readonly MembershipStore db = store;
    readonly LegacyPasswordVerifier crypto = crypto;
    readonly IWebHostEnvironment environment = environment;
    readonly MembershipPackagePrograms packages = packages;

    /// <summary>
    /// Reads the file again on every call and skips nodes without a code attribute; DistinctBy
    /// keeps the first node for each code, so two nodes with code "X" give one grant. Every flag
    /// starts false.
    /// </summary>
    internal MembershipProgramGrant[] Programs() => XDocument.Load(Path.Combine(environment.ContentRootPath, "Configuration", "navigation.xml")).Descendants("node")
        .Where(n => !string.IsNullOrEmpty((string?)n.Attribute("code")))
        .Select(n => new MembershipProgramGrant((string)n.Attribute("code")!, false, false, false, false))
        .DistinctBy(p => p.Program).ToArray();

    /// <summary>
    /// The UPDLOCK/HOLDLOCK read makes a concurrent call wait, so it cannot insert a second ERP
    /// user for the same account. Single throws if the account row is missing.
    /// </summary>
    internal async Task<int> Provision(SqlConnection c, SqlTransaction tx, int account, string name, string email, string? phone, CancellationToken ct)
    {
        var row = (await db.Rows(c, tx, "SELECT ErpUserId,Owner FROM dbo.WebMembershipAccount WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id", ct, ("@id", account))).Single();
        // An account already linked returns its existing ERP id, so calling this again has no
        // further effect.
        if (row["ErpUserId"] is int existing) return existing;
        var login = "web-" + Guid.NewGuid().ToString("N");
        // The stored secret encodes a random 64-hex-character value from 32 random bytes. That
        // value is not returned or kept anywhere else.
        var secret = crypto.Encode(login, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        var id = Convert.ToInt32((await db.Rows(c, tx, """
INSERT dbo.Kullanicilar(KullaniciAdi,AdiSoyadi,ParolaKey,AdminYetki,Email,CepTel,SirketDisindaTwoAuthKapali)
OUTPUT INSERTED.ID Id VALUES(@user,@name,@hash,@admin,@email,@phone,1)
""", ct, ("@user", login), ("@name", name), ("@hash", secret), ("@admin", row["Owner"] is bool owner && owner), ("@email", email), ("@phone", phone)))
            .Single()["Id"]);
        // Writing the new id back is what makes the early return above take effect on later calls.
        await db.Execute(c, tx, "UPDATE dbo.WebMembershipAccount SET ErpUserId=@user WHERE Id=@id", ct, ("@user", id), ("@id", account));
        return id;
    }

    /// <summary>
    /// Only owners may call this, and every query is filtered by the owner's CompanyId. Version is
    /// returned as a "0x…" hex string, and Save compares that value for its concurrency check.
    /// </summary>
    internal async Task<object> List(MembershipAccount owner, CancellationToken ct)
    {
        if (!owner.Owner) throw new ErpAccessDeniedException();
        await using var c = await db.Connect(ct);
        var allowedPrograms = packages.Programs(owner.Package);
        var users = await db.Rows(c, null, "SELECT Id,Email,Name,Phone,EmailVerified,PhoneVerified,Owner,Active,CreatedAt,CONVERT(varchar(18),Version,1) Version FROM dbo.WebMembershipAccount WHERE CompanyId=@company ORDER BY Owner DESC,Id", ct, ("@company", owner.CompanyId));
        var companies = await db.Rows(c, null, "SELECT a.AccountId,a.ErpCompanyId FROM dbo.WebMembershipAccountCompany a JOIN dbo.WebMembershipAccount u ON u.Id=a.AccountId WHERE u.CompanyId=@company", ct, ("@company", owner.CompanyId));
        var programs = await db.Rows(c, null, "SELECT a.Id AccountId,p.Program,p.Oku,p.Ekle,p.Duzenle,p.Cikar FROM dbo.WebMembershipAccount a JOIN dbo.KullaniciYetkileri p ON p.KullaniciId=a.ErpUserId WHERE a.CompanyId=@company", ct, ("@company", owner.CompanyId));
        var erp = await db.Rows(c, null, "SELECT s.ID Id,s.SirketKodu Code,s.Adi Name FROM dbo.Sirketler s JOIN dbo.WebMembershipErpCompany e ON e.ErpCompanyId=s.ID WHERE e.CompanyId=@company", ct, ("@company", owner.CompanyId));
        // Definitions use the package carried on the owner object, not a package re-read from the
        // database.
        return new { users, companies, programs, erp, programDefinitions = Programs().Where(p => allowedPrograms.Contains(p.Program)) };
    }

    /// <summary>
    /// Returns the saved account id. An input Id of 0 creates a new account; a positive Id edits an
    /// existing one.
    /// </summary>
    internal async Task<int> Save(MembershipAccount owner, MembershipUserEdit input, CancellationToken ct)
    {
        if (!owner.Owner) throw new ErpAccessDeniedException();
        // Duplicate program codes are rejected: two entries for "X" give a distinct count of 1
        // against a length of 2.
        if (input.Id < 0 || input.CompanyIds == null || input.Programs == null || input.CompanyIds.Length > 1000 || input.Programs.Length > 5000
            || input.Programs.Any(p => p == null) || input.Programs.Select(p => p.Program).Distinct().Count() != input.Programs.Length)
            throw new CardRuleException("Kullanıcı yetkileri geçersiz.");
        var allowedPrograms = Programs().Select(p => p.Program).ToHashSet();
        // Every code must exist in the navigation file, even when all its flags are false.
        if (input.Programs.Any(p => !allowedPrograms.Contains(p.Program))) throw new CardRuleException("Program yetkisi geçersiz.");
        var email = MembershipStore.Email(input.Email);
        var name = MembershipStore.Text(input.Name, 150, "Ad soyad", true);
        var phone = string.IsNullOrWhiteSpace(input.Phone) ? null : WebLoginCodeTransport.Phone(input.Phone);
        // An edit may leave the password empty; the COALESCE in the update then keeps the stored
        // hash.
        if (input.Id == 0 && string.IsNullOrEmpty(input.Password)) throw new CardRuleException("Yeni kullanıcı parolası gereklidir.");
        var password = string.IsNullOrEmpty(input.Password) ? null : MembershipPassword.Hash(input.Password);
        await using var c = await db.Connect(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Re-checks inside the transaction that the caller is still an active owner with the same
        // security stamp, so a session whose stamp has changed is refused.
        if ((await db.Rows(c, tx, "SELECT Id FROM dbo.WebMembershipAccount WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND CompanyId=@company AND Owner=1 AND Active=1 AND SecurityStamp=@stamp",
            ct, ("@id", owner.Id), ("@company", owner.CompanyId), ("@stamp", owner.Stamp))).Count != 1) throw new ErpAccessDeniedException();
        var company = (await db.Rows(c, tx, "SELECT Package FROM dbo.WebMembershipCompany WITH(HOLDLOCK) WHERE Id=@id AND Active=1", ct, ("@id", owner.CompanyId))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        // The package is read under lock in this transaction rather than taken from owner.Package.
        var allowed = packages.Programs(Convert.ToInt32(company["Package"]));
        // Only grants with at least one flag set must be in the package; an all-false entry passes
        // this check.
        if (input.Programs.Any(p => (p.Oku || p.Ekle || p.Duzenle || p.Cikar) && !allowed.Contains(p.Program)))
            throw new CardRuleException("Program seçili üyelik paketinde bulunmuyor.", StatusCodes.Status403Forbidden);
        // Every requested ERP company must be linked to the owner's company.
        foreach (var erpCompany in input.CompanyIds.Distinct())
            if ((await db.Rows(c, tx, "SELECT CompanyId FROM dbo.WebMembershipErpCompany WITH(HOLDLOCK) WHERE CompanyId=@company AND ErpCompanyId=@erp", ct, ("@company", owner.CompanyId), ("@erp", erpCompany))).Count != 1)
                throw new ErpAccessDeniedException();
        // Email and phone must be unique across all accounts, not only this company's. The phone
        // test is skipped when phone is null.
        if ((await db.Rows(c, tx, "SELECT Id FROM dbo.WebMembershipAccount WITH(UPDLOCK,HOLDLOCK) WHERE Id<>@id AND (NormalizedEmail=@email OR (@phone IS NOT NULL AND Phone=@phone))", ct, ("@id", input.Id), ("@email", email.ToUpperInvariant()), ("@phone", phone))).Count > 0)
            throw new CardRuleException("E-posta veya telefon başka bir hesapta kullanılıyor.", 409);
        var id = input.Id;
        if (id > 0)
        {
            var current = (await db.Rows(c, tx, "SELECT *,CONVERT(varchar(18),Version,1) RowVersion FROM dbo.WebMembershipAccount WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND CompanyId=@company", ct, ("@id", id), ("@company", owner.CompanyId))).SingleOrDefault()
                ?? throw new ErpAccessDeniedException();
            // Optimistic concurrency check: the hex row version from List must match, ignoring
            // case.
            if (!string.Equals(Convert.ToString(current["RowVersion"]), input.Version, StringComparison.OrdinalIgnoreCase)) throw new CardRuleException("Kullanıcı değişmiş. Listeyi yenileyin.", 409);
            // On an owner account, the email and phone cannot change and the account cannot be
            // deactivated from here.
            if (current["Owner"] is bool currentOwner && currentOwner && (!input.Active || email != (string)current["Email"] || phone != current["Phone"] as string))
                throw new CardRuleException("Ana hesabın e-posta, telefon ve aktiflik bilgileri alt kullanıcı düzenlemesinden değiştirilemez.");
            // Verified flags are cleared only when the normalized email or the phone changes. A
            // new SecurityStamp makes this account's existing sessions fail the stamp checks.
            await db.Execute(c, tx, "UPDATE dbo.WebMembershipAccount SET EmailVerified=CASE WHEN NormalizedEmail=@normalized THEN EmailVerified ELSE 0 END,PhoneVerified=CASE WHEN Phone=@phone THEN PhoneVerified ELSE 0 END,Email=@email,NormalizedEmail=@normalized,Name=@name,Phone=@phone,Active=@active,PasswordHash=COALESCE(@hash,PasswordHash),SecurityStamp=NEWID() WHERE Id=@id",
                ct, ("@id", id), ("@email", email), ("@normalized", email.ToUpperInvariant()), ("@phone", phone), ("@name", name),
                ("@active", input.Active), ("@hash", password));
        }
        else id = Convert.ToInt32((await db.Rows(c, tx, """
INSERT dbo.WebMembershipAccount(CompanyId,Email,NormalizedEmail,Name,Phone,PasswordHash)
OUTPUT INSERTED.Id VALUES(@company,@email,@normalized,@name,@phone,@hash)
""", ct, ("@company", owner.CompanyId), ("@email", email), ("@normalized", email.ToUpperInvariant()), ("@name", name), ("@phone", phone), ("@hash", password))).Single()["Id"]);
        // Consumes every outstanding challenge for the account after the change.
        await db.Execute(c, tx, "UPDATE dbo.WebMembershipChallenge SET Consumed=1 WHERE AccountId=@id", ct, ("@id", id));
        // On the first save of a new account this creates its ERP user; otherwise it returns the
        // linked id.
        var user = await Provision(c, tx, id, name, email, phone, ct);
        await db.Execute(c, tx, "UPDATE dbo.Kullanicilar SET AdiSoyadi=@name,Email=@email,CepTel=@phone WHERE ID=@user", ct, ("@user", user), ("@name", name), ("@email", email), ("@phone", phone));
        // Rights are replaced outright: everything is deleted first and then rebuilt from the
        // input.
        await db.Execute(c, tx, "DELETE dbo.WebMembershipAccountCompany WHERE AccountId=@id; DELETE dbo.KullaniciBolumYetki WHERE KullaniciId=@user; DELETE dbo.KullaniciYetkileri WHERE KullaniciId=@user", ct, ("@id", id), ("@user", user));
        // Each company adds a link row plus a section right for every Bolumler row whose
        // SirketKodu matches that company.
        foreach (var erpCompany in input.CompanyIds.Distinct()) await db.Execute(c, tx,
            "INSERT dbo.WebMembershipAccountCompany(AccountId,ErpCompanyId) VALUES(@id,@company); INSERT dbo.KullaniciBolumYetki(KullaniciId,BolumId,SirketNo,BolumNo,YetkiVar) SELECT @user,b.ID,b.SirketKodu,b.BolumKodu,1 FROM dbo.Bolumler b JOIN dbo.Sirketler s ON s.SirketKodu=b.SirketKodu WHERE s.ID=@company",
            ct, ("@id", id), ("@company", erpCompany), ("@user", user));
        foreach (var grant in input.Programs) await db.Execute(c, tx, "INSERT dbo.KullaniciYetkileri(KullaniciId,Program,Oku,Ekle,Duzenle,Cikar) VALUES(@user,@program,@read,@add,@edit,@delete)",
            ct, ("@user", user), ("@program", grant.Program), ("@read", grant.Oku), ("@add", grant.Ekle), ("@edit", grant.Duzenle), ("@delete", grant.Cikar));
        await db.Audit(c, tx, owner.Id, owner.CompanyId, input.Id == 0 ? "Alt kullanıcı oluşturuldu" : "Üyelik kullanıcısı ve ERP yetkileri güncellendi", id, ct);
        // Any exception before this point disposes the transaction uncommitted, which rolls back
        // every step above.
        await tx.CommitAsync(ct);
        return id;
    }
}

/// <summary>
/// Carries one requested change to menu favorites; every field except Action has a default.
/// </summary>
internal sealed record FavoriteChange(
    string Action, string? Name = null, string? Code = null,
    bool Enabled = false, int[]? Order = null, string? Scope = null
);

/// <summary>
/// One favorite menu entry: its id, display name and program code.
/// </summary>
internal sealed record MenuFavoriteItem(int Id, string Name, string Code);

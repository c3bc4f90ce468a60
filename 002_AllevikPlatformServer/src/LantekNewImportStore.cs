/*
 * Turns a Lantek nesting job into a quote work record on an open customer request, in two calls to
 * Run. The preview call (execute false) reads and locks the request, its customer, the material
 * and any work records already linked to it inside a serializable transaction. It builds the
 * proposal lines and returns a data-protected ticket holding a fingerprint of the user's choices
 * and a hash of the plan, then rolls back. The execute call unprotects that ticket and rebuilds
 * the plan with the ticket's clock. Only if the fingerprint and plan hash still match does it
 * write the header, the detail lines, the request closure and a business log entry carrying the
 * ticket nonce, then commit. That nonce lets a repeated execute of the same ticket return the
 * earlier log id instead of inserting again.
 */
namespace Allevik.Platform.Server;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

/// <summary>
/// Every read and write uses the one connection db under the transaction Run opens; context
/// supplies the company, user, department, scope and access rules that all checks compare against.
/// </summary>
sealed class LantekNewImportStore(SqlConnection db, IntegrationImportContext context, int timeout, IDataProtector protector)
{
    static string Hash(object value) => AccountingVoucherStore.Version(value);

    static string S(IReadOnlyDictionary<string, object> row, string key) =>
        OrderImportService.Text(row, key);

    static int I(IReadOnlyDictionary<string, object> row, string key) =>
        OrderImportService.Int(row, key);

    /// <summary>
    /// A missing key gives null, so a null denominator makes the later "denominator &gt; 0" test
    /// false.
    /// </summary>
    static decimal? Number(Dictionary<string, object> row, string key) =>
        row.GetValueOrDefault(key) is { } value ? Convert.ToDecimal(value) : null;

    Task<List<Dictionary<string, object>>> Read(SqlTransaction t, string sql,
        System.Threading.CancellationToken ct, params (string key,object value)[] args) =>
        SqlRowReader.Read(db, t, sql, timeout, ct, args);

    /// <summary>
    /// Rejects a row from another company as well as one the access rules refuse; customer is
    /// passed through so customer rows get their own rule in OrderImportService.Allowed.
    /// </summary>
    void Allowed(Dictionary<string, object> row, bool customer = false)
    {
        if (S(row, "SirketKodu") != context.Company ||
            !OrderImportService.Allowed(row, context.Access, customer))
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// The UPDLOCK/HOLDLOCK hints keep the read rows locked until the transaction ends. The stamp
    /// includes clock, so preview and execute produce the same stamp only when both use the same
    /// clock value.
    /// </summary>
    async Task<LantekNewImportPlan> Plan(LantekNewImportCommand input, LantekNewSourceData source,
        DateTime clock, SqlTransaction t, System.Threading.CancellationToken ct)
    {
        var request = (await Read(t,
            "SELECT Id,Turu,No,Aciklama,DosyaAdi,IsteyenCariId,SirketKodu,Kapandi FROM dbo.Talepler WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Turu=5",
            ct, ("@id", input.RequestId), ("@company", context.Company))).SingleOrDefault()
            ?? throw new CardRuleException("Uygun müşteri talebi bulunamadı.", 409);
        // Only a value that comes back as bool true counts as closed; any other value lets the
        // request through.
        if (request.GetValueOrDefault("Kapandi") is bool closed && closed)
        {
            throw new CardRuleException("Talep kapanmış. Açık bir müşteri talebi seçin.", 409);
        }
        Dictionary<string, object> customer = null;
        // The customer is looked up only for a positive id; a missing customer row leaves customer
        // null instead of failing.
        if (I(request, "IsteyenCariId") > 0)
        {
            var rows = await Read(t, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id",
                ct, ("@id", I(request, "IsteyenCariId")));
            customer = rows.SingleOrDefault();
            if (customer != null)
            {
                Allowed(customer, true);
            }
        }
        // Work records already tied to this request; each must pass the access check, and their
        // presence is shown as Linked in the preview and blocks execute unless ContinueLinked is
        // set.
        var linked = (await Read(t,
            "SELECT Id,Kodu,SirketKodu,BolumKodu FROM dbo.IsTanimlari WITH(UPDLOCK,HOLDLOCK) WHERE TalepId=@id ORDER BY Id",
            ct, ("@id", input.RequestId))).ToArray();
        foreach (var row in linked)
        {
            Allowed(row);
        }
        // An empty material code is looked up as the fixed code "00001"; if nothing matches,
        // material stays null and the detail lines get no material fields.
        var materialRows = await Read(t,
            "SELECT TOP(1) * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY MalzemeId",
            ct, ("@company", context.Company), ("@code", source.MaterialCode == "" ? "00001" : source.MaterialCode));
        var material = materialRows.SingleOrDefault();
        if (material != null)
        {
            Allowed(material);
        }
        var lines = await LantekNewProposalStore.Build(
            db, t, source.Parts, source.Sheets, input.Selected, input.Pieces, timeout, ct);
        // Any change in these inputs between preview and execute gives a different stamp, which
        // Run rejects.
        return new LantekNewImportPlan(request, customer, material, linked, lines,
            Hash(new
            {
                context,
                request,
                customer,
                material,
                linked,
                lines,
                clock,
                source.Version,
                source.SettingsVersion
            }));
    }

    /// <summary>
    /// A value that fails to unprotect or deserialize, or that deserializes to null, becomes a 409
    /// asking the user to preview again.
    /// </summary>
    LantekNewImportTicket Ticket(string value)
    {
        try
        {
            return JsonSerializer.Deserialize<LantekNewImportTicket>(protector.Unprotect(value)) ??
                throw new JsonException();
        }
        catch (Exception error) when (error is ArgumentException or JsonException or CryptographicException)
        {
            throw new CardRuleException("Lantek teklif önizlemesi geçersiz. Yeniden önizleyin.", 409);
        }
    }

    /// <summary>
    /// With execute false it returns a preview and writes nothing. With execute true it needs the
    /// Version ticket from that preview. revalidate runs before the commit and before a duplicate
    /// result is returned, so its failure aborts both.
    /// </summary>
    internal async Task<object> Run(LantekNewImportCommand input, LantekNewSourceData source,
        bool execute, System.Threading.CancellationToken ct, Func<System.Threading.CancellationToken, Task> revalidate)
    {
        if (input.Scope != context.Scope)
        {
            throw new CardRuleException("Şirket/kullanıcı değişti. Lantek Yeni formunu yeniden açın.", 409);
        }

        if (input.Selected == null || input.Selected.Length == 0 || input.Selected.Length > 50000 ||
            input.RequestId <= 0 || input.Version == null || input.Version.Length > 10000)
        {
            throw new ArgumentException("Müşteri talebini ve teklif saç seçimini kontrol edin.");
        }

        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(context.Department))
        {
            throw new ErpAccessDeniedException();
        }
        // A preview uses the current time as its clock; execute reuses the clock stored in the
        // ticket, so Plan hashes the same value both times.
        var expected = execute ? Ticket(input.Version) : null;
        var clock = expected?.Clock ?? OrderImportService.Now;
        // Covers only the user's choices; the ticket's Input must equal it on execute, so changing
        // the selection, pieces or ContinueLinked after previewing is rejected.
        var fingerprint = Hash(new
        {
            input.Job,
            input.SourceVersion,
            input.RequestId,
            input.Selected,
            input.Pieces,
            input.ContinueLinked
        });
        // expected is non-null here because execute is true. Tickets expire 15 minutes after the
        // preview that issued them.
        if (execute && (!input.Confirmed || expected.Scope != context.Scope ||
            expected.Input != fingerprint || expected.Expires < DateTime.UtcNow))
        {
            throw new CardRuleException("Lantek teklif önizlemesinin kapsamı/girdileri değişti veya süresi doldu.", 409);
        }
        var transaction = await db.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        try
        {
            // A preview draws a fresh nonce and stores it in its ticket; execute reuses the
            // ticket's nonce, so every execute of one ticket shares one token.
            var token = "LantekNew:" + (expected?.Nonce ?? Guid.NewGuid().ToString("N"));
            if (execute)
            {
                // An exclusive application lock on company plus token serializes concurrent
                // executes of the same ticket. It waits up to 15000 ms, then throws error 51000.
                await using var gate = new SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;IF @r<0 THROW 51000,'Lantek proposal busy',1;", db, t)
                { CommandTimeout = timeout };
                gate.Parameters.AddWithValue("@key", context.Company + ":" + token);
                await gate.ExecuteNonQueryAsync(ct);
                // A log row by this user whose Details contain the token is treated as this ticket
                // already having been executed.
                var previous = (await Read(t,
                    "SELECT TOP(1) KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND Header=N'Web App · Lantek Yeni teklif aktarımı' AND CHARINDEX(@token,Details)>0",
                    ct, ("@company", context.Company), ("@user", context.UserId), ("@token", token))).SingleOrDefault();
                if (previous != null)
                {
                    await revalidate(ct);
                    await t.RollbackAsync(ct);
                    return new
                    {
                        Id = I(previous, "KayitId"),
                        Duplicate = true,
                        Message = "Bu Lantek teklifi daha önce oluşturuldu; tekrar kayıt açılmadı."
                    };
                }
            }
            // This check comes after the duplicate check, so replaying an executed ticket still
            // returns the duplicate result even if the source has since changed.
            if (source.Job != input.Job || source.Version != input.SourceVersion)
            {
                throw new CardRuleException("Lantek kaynak verisi değişti. İşi yenileyip yeniden seçin.", 409);
            }
            var plan = await Plan(input, source, clock, t, ct);
            if (!execute)
            {
                // The ticket carries the scope, input fingerprint, plan stamp, clock, a new nonce
                // and a 15-minute expiry, all protected so the client cannot alter them.
                var version = protector.Protect(JsonSerializer.Serialize(
                    new LantekNewImportTicket(context.Scope, fingerprint,
                    plan.Stamp, clock, Guid.NewGuid().ToString("N"), DateTime.UtcNow.AddMinutes(15))));
                await t.RollbackAsync(ct);
                return new
                {
                    Version = version,
                    Request = "T-" + S(plan.Request, "No"),
                    RequestNo = S(plan.Request, "No"),
                    CustomerName = plan.Customer == null ? "" : S(plan.Customer, "Adi"),
                    MaterialCode = plan.Material == null ? "" : S(plan.Material, "Kodu"),
                    Linked = plan.Linked.Length > 0 && !input.ContinueLinked,
                    plan.Lines,
                    Message = $"{plan.Lines.Length} teklif kalemi önizlendi."
                };
            }
            // Catches changes to the request, customer, material, links, context or Lantek data
            // made after the preview.
            if (plan.Stamp != expected.Plan)
            {
                throw new CardRuleException("Talep, cari, malzeme, kullanıcı veya Lantek hesapları değişti. Yeniden önizleyin.", 409);
            }
            if (plan.Linked.Length > 0 && !input.ContinueLinked)
            {
                throw new CardRuleException("Bu talep daha önce bir işe bağlanmış. Devam seçimini açıkça onaylayıp yeniden önizleyin.", 409);
            }
            // Request No "1234" gives number "T-1234", used as the header code and in the request
            // note.
            var number = "T-" + S(plan.Request, "No");
            var c = plan.Customer;
            // The name is customer name plus request No, e.g. "Acme 1234 İş Kaydı"; without a
            // customer it is request No and description. End and reminder dates are seven days
            // after clock.
            var header = new Dictionary<string, object>
            {
                ["Kodu"] = number,
                ["Adi"] = c == null ? S(plan.Request, "No") + "-" + S(plan.Request, "Aciklama") + " İş Kaydı" : S(c, "Adi") + " " + S(plan.Request, "No") + " İş Kaydı",
                ["DosyaAdi"] = plan.Request.GetValueOrDefault("DosyaAdi"),
                ["DetayliTextNote"] = plan.Request.GetValueOrDefault("Aciklama"),
                ["BaslamaTarihi"] = clock,
                ["BitirmeTarihi"] = clock.AddDays(7),
                ["AnimsatmaZamani"] = clock.AddDays(7),
                ["Animsatilacak"] = false,
                ["LantekJobref"] = source.Job,
                ["HarcamaButcesi"] = 0m,
                ["KazancButcesi"] = 0m,
                ["Durumu"] = 0,
                ["DurumAciklamasi"] = "0-Devam Ediyor.",
                ["Ozelkod"] = "Lantek",
                ["ProjeId"] = 0,
                ["Turu"] = 1,
                ["TurAdi"] = "Saç Kesim Büküm",
                ["BolumKodu"] = context.Department,
                ["SirketKodu"] = context.Company,
                ["Tipi"] = 1,
                ["TipAdi"] = "Lantek Lazer Kesim Büküm İşleri",
                ["TamamlandiKapandi"] = false,
                ["Faturalandi"] = false,
                ["Onaylandi"] = false,
                ["TerminGun"] = "",
                ["Teklif"] = true,
                ["TalepId"] = input.RequestId,
                ["EkleyenKullaniciId"] = context.UserId,
                ["EkleyenKullaniciAdiSoyadi"] = context.LoginName + " · Web App",
                ["EklemeZamani"] = clock
            };
            if (c != null)
            {
                header["CariHesapId"] = I(c, "CariId");
                header["CariAdi"] = c.GetValueOrDefault("Adi");
                header["CariTel"] = c.GetValueOrDefault("Tel1");
                header["CariEmail"] = c.GetValueOrDefault("Email");
            }
            // The header is checked against the live table schema before writing. The key value 0
            // is passed for new rows, whereas the request update below passes its id.
            await Validate("IsTanimlari", header, t, ct);
            var id = await SqlRecordWriter.Write(db, t, "IsTanimlari", "Id", 0, header, timeout, ct);
            // The detail table schema is read once and reused to validate every line.
            var schema = await SqlRecordSchema.Read(db, t, "IsTanimDetaylari", timeout, ct);
            foreach (var line in plan.Lines)
            {
                var material = plan.Material;
                var values = new Dictionary<string, object>
                {
                    ["IsTanimId"] = id,
                    ["Tur"] = 2,
                    ["Aciklama"] = line.Description,
                    ["Miktar"] = line.Quantity,
                    ["Adet"] = line.Count,
                    ["Kg"] = line.Kg,
                    ["NetKg"] = line.NetKg,
                    ["Tutar"] = 0m,
                    ["Birim"] = line.Unit,
                    ["BirimFiyatBukum"] = 0m,
                    ["BirimFiyat"] = 0m,
                    ["Isk1"] = 0m,
                    ["Isk2"] = 0m,
                    ["Isk3"] = 0m,
                    ["Kalinlik"] = line.Thickness,
                    ["Tip"] = line.Grade,
                    ["ToplamSureDk"] = line.Minutes,
                    ["BirimFiyatFire"] = 0m,
                    ["BirimFiyatKesim"] = 0m,
                    ["BirimFiyatPlazma"] = 0m,
                    ["Uzunluk"] = line.Length,
                    ["Genislik"] = line.Width,
                    ["Islem"] = line.Operation
                };
                if (material != null)
                {
                    values["MalzemeId"] = I(material, "MalzemeId");
                    values["KdvOrani"] = material.GetValueOrDefault("Kdv");
                    // The withholding rate is numerator over denominator, e.g. 2 and 10 give 0.2;
                    // a missing or zero denominator gives 0.
                    var denominator = Number(material, "TevfikatSatisPayda");
                    values["TevkifatOran"] = denominator > 0
                        ? Number(material, "TevfikatSatisPay") / denominator
                        : 0m;
                }
                SqlRecordSchema.Validate(schema, values);
                await SqlRecordWriter.Write(db, t, "IsTanimDetaylari", "Id", 0, values, timeout, ct);
            }
            // The existing description is kept and the note appended on a new line, e.g.
            // "...\nT-1234 Numaralı İş Teklifi Verildi"; a null description gives only the note.
            var requestValues = new Dictionary<string, object>
            {
                ["Kapandi"] = true,
                ["Aciklama"] = (plan.Request.GetValueOrDefault("Aciklama") == null ? "" : S(plan.Request, "Aciklama") + "\n") + number + " Numaralı İş Teklifi Verildi"
            };
            await Validate("Talepler", requestValues, t, ct, insert: false);
            await SqlRecordWriter.Write(db, t, "Talepler", "Id", input.RequestId, requestValues, timeout, ct);
            // The token is passed into the log entry so the duplicate lookup above can match it on
            // a later execute.
            await ErpBusinessLog.Write(db, t, timeout, context.Company, context.UserId, context.LoginName,
                14, 2, id, "Lantek Yeni teklif aktarımı", true, ct, false, null, token);
            await revalidate(ct);
            await t.CommitAsync(ct);
            return new { Id = id, Number = number, Duplicate = false, Message = "Lantek iş teklifi oluşturuldu." };
        }
        finally
        {
            // On every path except the commit, disposing the transaction without committing
            // discards its writes and releases its locks, including the application lock.
            t?.Dispose();
        }
    }

    /// <summary>
    /// Reads the table schema fresh on every call; insert false validates the values as an update.
    /// </summary>
    private async Task Validate(string table, Dictionary<string, object> values, SqlTransaction t,
        System.Threading.CancellationToken ct, bool insert = true) =>
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, t, table, timeout, ct), values, insert);
}

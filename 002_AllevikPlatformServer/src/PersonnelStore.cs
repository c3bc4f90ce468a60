/*
 * Reads and writes personnel cards for one company, along with their family rows, contract
 * sub-records, documents and payroll inputs, using the connection, company code and command
 * timeout given at construction. Every query goes through Read, which appends the company code as
 * @company, so callers pass only their own parameters. ContractCommand, Save and Command each
 * follow the same path. They open a serializable transaction, reload the card under locks, compare
 * the client's version string with the current rows, then validate, write, log to the business log
 * and commit. A thrown rule exception disposes the transaction uncommitted. Save also runs the
 * family, wage-history, document and numbering steps inside that one transaction.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using PersonnelPayroll = Allevik.Platform.Application.PersonnelPayroll;
using PersonnelPayrollModel = Allevik.Platform.Application.PersonnelPayrollModel;
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Keeps no state beyond the constructor values. Transactions are begun directly on c, so the
/// connection must already be open when any write method runs.
/// </summary>
internal sealed class PersonnelStore(SqlConnection c, string company, int timeout)
{
    /// <summary>
    /// Returns the contract sub-records of one person for the section named by key. The table comes
    /// from PersonnelContractRules.Mode(key). The key also selects the ordering, the period filter
    /// and an optional join. Rows are read with HOLDLOCK, so inside tx they stay locked against
    /// concurrent inserts until commit.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> ContractRows(int id, string key, int year, int month, SqlTransaction? tx, CancellationToken ct)
    {
        var mode = PersonnelContractRules.Mode(key);
        // For example, "payroll-steps" sorts by step order, "collections" sorts newest period
        // first, and any other key sorts newest start date first.
        var order = key == "payroll-steps" ? "r.Sira" : key == "payroll-lines" ? "r.Id" : key == "collections" ? "r.DonemYil DESC,r.DonemAy DESC" : "r.Baslangic DESC";
        // Only keys starting with "payroll-" are limited to one period. @year and @month are still
        // bound for the other keys but are not referenced.
        var period = key.StartsWith("payroll-", StringComparison.Ordinal) ? " AND r.DonemYil=@year AND r.DonemAy=@month" : "";
        var columns = key == "collections" ? "r.*,d.DosyaNo" : "r.*";
        // The join repeats the person and company match, so a collection row never picks up the
        // file number of another person's execution file.
        var join = key == "collections" ? " LEFT JOIN dbo.PersonelIcraDosya d ON d.Id=r.IcraDosyaId AND d.PersonelId=r.PersonelId AND d.SirketKodu=r.SirketKodu" : "";
        var rows = await Read($"SELECT {columns} FROM dbo.[{mode.Table}] r WITH(HOLDLOCK){join} WHERE r.PersonelId=@id AND r.SirketKodu=@company{period} ORDER BY {order}", tx, ct, ("@id", id), ("@year", year), ("@month", month));
        if (key == "execution")
        {
            foreach (var row in rows)
            {
                // SUM over zero matching rows still returns a single row with a null Total, so
                // Single succeeds and ContractMoney turns the null into 0. Rows flagged Iptal are
                // left out of the total.
                var paid = (await Read("SELECT SUM(Tutar) Total FROM dbo.PersonelIcraTahsilat WITH(HOLDLOCK) WHERE SirketKodu=@company AND PersonelId=@person AND IcraDosyaId=@id AND ISNULL(Iptal,0)=0", tx, ct, ("@person", id), ("@id", row["Id"]))).Single();
                // Remaining debt is Borc minus OncekiTahsilat minus live collections, floored at
                // zero. For example, 1000 - 200 - 300 gives 500, and 1000 - 200 - 1500 gives 0. A
                // null Borc yields 0 directly.
                row["Kalan"] = row.GetValueOrDefault("Borc") is null ? 0m : Math.Max(0m, ContractMoney(row, "Borc") - ContractMoney(row, "OncekiTahsilat") - ContractMoney(paid, "Total"));
            }
        }
        return rows;
    }
    /// <summary>
    /// Missing keys and null values count as 0. Any other value goes through Convert.ToDecimal,
    /// which throws on a non-numeric value.
    /// </summary>
    private static decimal ContractMoney(IReadOnlyDictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is { } value ? Convert.ToDecimal(value) : 0;
    /// <summary>
    /// Saves or deletes one contract sub-record and returns its id. For a new record, that id is
    /// assigned by SqlRecordWriter. The whole operation runs in one serializable transaction, and
    /// the business log entry is written before commit.
    /// </summary>
    internal async Task<int> ContractCommand(string action, PersonnelContractCommand input, int user, string name, CancellationToken ct)
    {
        var spec = PersonnelContractRules.Mode(input.Mode);
        // Read-only sections and any action other than "save" or "delete" are rejected before a
        // transaction is opened.
        if (spec.ReadOnly || action is not ("save" or "delete")) { throw new ArgumentException("Bu bölümde işlem desteklenmiyor."); }
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Row throws access-denied when the person is not in this company. Inside tx it takes
        // update locks on the card until commit.
        var card = await Row(input.PersonnelId, tx, ct);
        // The current rows are loaded with today's year and month. For payroll sections, only the
        // current period is visible to the checks below.
        var rows = await ContractRows(input.PersonnelId, input.Mode, DateTime.Today.Year, DateTime.Today.Month, tx, ct);
        // An existing id must appear among this person's rows. Otherwise the record belongs to
        // someone else, or no longer exists, and access is denied.
        var previous = input.Id > 0 ? rows.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == input.Id) ?? throw new ErpAccessDeniedException() : null;
        if (previous is not null)
        {
            // The version is computed with a lowercase id entry present. The entry is removed
            // afterwards, so the later checks and the delete log see the row as it was read. A
            // mismatch returns 409.
            previous["id"] = previous["Id"];
            if (CardRecordValues.Version(previous) != input.Version) { throw new CardRuleException("Personel sözleşme kaydı değişti. Yenileyin.", 409); }
            previous.Remove("id");
        }
        var id = input.Id;
        if (action == "delete")
        {
            // Deleting requires an existing record, so input.Id must be greater than zero here.
            if (previous is null) { throw new ArgumentException("Silinecek kayıt seçin."); }
            // An active BES contract must first be moved to another status before it can be
            // deleted.
            if (input.Mode == "bes" && Convert.ToString(previous.GetValueOrDefault("Durum")) == "Aktif") { throw new CardRuleException("Aktif BES sözleşmesi silinmez. Durduruldu veya Bitti yapın.", 409); }
            // An execution file with any non-cancelled collection cannot be deleted. The caller is
            // told to close it with an end date instead.
            if (input.Mode == "execution" && (await Read("SELECT Id FROM dbo.PersonelIcraTahsilat WITH(HOLDLOCK) WHERE SirketKodu=@company AND PersonelId=@person AND IcraDosyaId=@id AND ISNULL(Iptal,0)=0", tx, ct, ("@person", input.PersonnelId), ("@id", id))).Count > 0)
            {
                throw new CardRuleException("Tahsilatı olan icra dosyası silinmez. Bitiş tarihiyle kapatın.", 409);
            }
            // The delete also filters on person and company, so a matching id alone cannot remove
            // another person's row.
            using (var command = new SqlCommand("DELETE dbo.[" + spec.Table + "] WHERE Id=@id AND PersonelId=@person AND SirketKodu=@company", c, tx))
            {
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@person", input.PersonnelId);
                command.Parameters.AddWithValue("@company", company);
                await command.ExecuteNonQueryAsync(ct);
            }
        }
        else
        {
            // Parse turns the submitted strings into typed values for this section. Start and end
            // dates are then read back as nullable DateTime.
            var values = PersonnelContractRules.Parse(input.Mode, input.Values);
            var start = values.GetValueOrDefault("Baslangic") as DateTime?;
            var end = values.GetValueOrDefault("Bitis") as DateTime?;
            if (input.Mode is "wage" or "bank" or "bes")
            {
                // Date checks apply to wage, bank and BES records. For BES, only a record being
                // saved as Aktif is checked, and it is compared only against other rows whose
                // Durum is null, empty or Aktif.
                var active = input.Mode != "bes" || Convert.ToString(values.GetValueOrDefault("Durum")) == "Aktif";
                // The record being edited is excluded by id, so re-saving the same dates does not
                // conflict with itself.
                if (active && rows.Where(r => Convert.ToInt32(r["Id"]) != id && (input.Mode != "bes" || r.GetValueOrDefault("Durum") is null || Convert.ToString(r["Durum"]) is "" or "Aktif"))
                    .Any(r => PersonnelContractRules.Overlap(start, end, r.GetValueOrDefault("Baslangic") as DateTime?, r.GetValueOrDefault("Bitis") as DateTime?)))
                {
                    throw new CardRuleException("Tarih aralığı başka bir etkin kayıtla çakışıyor.", 409);
                }
                // Wage and bank allow only one open-ended record per person. Saving a second one
                // with no end date is refused until the existing one gets an end date.
                if (input.Mode != "bes" && end is null && rows.Any(r => Convert.ToInt32(r["Id"]) != id && r.GetValueOrDefault("Bitis") is null))
                {
                    throw new CardRuleException("Açık kayıt var. Önce bitiş tarihini girin.", 409);
                }
            }
            // An execution file is identified per person by DosyaYil and DosyaNo. A second record
            // with the same pair is rejected unless it is the record being edited.
            if (input.Mode == "execution" && rows.Any(r => Convert.ToInt32(r["Id"]) != id && Equals(r.GetValueOrDefault("DosyaYil"), values.GetValueOrDefault("DosyaYil")) && Convert.ToString(r.GetValueOrDefault("DosyaNo")) == Convert.ToString(values.GetValueOrDefault("DosyaNo"))))
            {
                throw new CardRuleException("Bu personelde aynı yıl ve dosya numarası zaten var.", 409);
            }
            // Ownership and audit columns are set by the server and overwrite any values that came
            // in from Parse. Creator columns are added only for inserts.
            values["SirketKodu"] = company;
            values["PersonelId"] = input.PersonnelId;
            values["GuncelleyenKullaniciId"] = user;
            values["GuncellemeTarihi"] = DateTime.Now;
            if (id == 0)
            {
                values["OlusturanKullaniciId"] = user;
                values["OlusturmaTarihi"] = DateTime.Now;
            }
            // A wage record takes its workplace from the person's card, not from the request.
            if (input.Mode == "wage") { values["IsyeriId"] = card.GetValueOrDefault("IsyeriId"); }
            // The values are checked against the live table schema before writing. The last
            // argument marks an insert.
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(c, tx, spec.Table, timeout, ct), values, id == 0);
            id = await SqlRecordWriter.Write(c, tx, spec.Table, "Id", id, values, timeout, ct);
            // An open-ended wage record becomes the current wage and is copied onto the Personel
            // card with display texts. UcretNevi 1 gives Günlük, 2 gives Saatlik, and null or any
            // other value gives Aylık. NetBrut 0 gives Net, while null defaults to 1 and so gives
            // Brüt.
            if (input.Mode == "wage" && end is null)
            {
                var kind = values.GetValueOrDefault("UcretNevi");
                var net = values.GetValueOrDefault("NetBrut");
                await SqlRecordWriter.Write(c, tx, "Personel", "PersonelId", input.PersonnelId, new()
                {
                    ["Maasi"] = values.GetValueOrDefault("Tutar"),
                    ["UcretNevi"] = kind,
                    ["UcretNeviYazi"] = Convert.ToInt32(kind ?? 0) switch { 1 => "Günlük", 2 => "Saatlik", _ => "Aylık" },
                    ["NetBrut"] = net,
                    ["NetBrutYazi"] = Convert.ToInt32(net ?? 1) == 0 ? "Net" : "Brüt",
                    ["DuzeltenKullaniciId"] = user,
                    ["DuzeltenKullaniciAdiSoyadi"] = name + " · Web App",
                    ["DuzeltmeZamani"] = DateTime.Now,
                }, timeout, ct);
            }
        }
        // For deletes, previous was already checked to be non-null. The log detail records the
        // card code and name and the deleted record's description.
        var detail = action == "delete" ? ErpBusinessLog.Card(card.GetValueOrDefault("Kodu"), card.GetValueOrDefault("Adi"), previous!.GetValueOrDefault("Aciklama")) : null;
        // The log call marks the entry as new when input.Id was 0, and as a delete when action is
        // delete.
        await ErpBusinessLog.Write(c, tx, timeout, company, user, name, 18, 0, input.PersonnelId, "Personel sözleşme · " + spec.Title + " · " + (action == "delete" ? "Sil" : "Kaydet"), input.Id == 0, ct, action == "delete", null, detail);
        await tx.CommitAsync(ct);
        return id;
    }
    internal Task<List<Dictionary<string, object?>>> Read(string sql, SqlTransaction? tx, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(c, tx, sql, timeout, ct, [.. args, ("@company", company)]);
    /// <summary>
    /// Loads one card of this company. Inside a transaction it takes update and range locks. A card
    /// that is missing or belongs to another company raises access-denied instead of returning
    /// null.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Row(int id, SqlTransaction? tx, CancellationToken ct) => (await Read("SELECT * FROM dbo.Personel " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE SirketKodu=@company AND PersonelId=@id", tx, ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    /// <summary>
    /// Family rows are filtered by person only. They are locked like the card when inside a
    /// transaction and are ordered by ID, which keeps the version string stable.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Family(int id, SqlTransaction? tx, CancellationToken ct) => Read("SELECT * FROM dbo.PersonelAile " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE PersonelId=@id ORDER BY ID", tx, ct, ("@id", id));
    /// <summary>
    /// Builds one version from the card's version and each family row's version joined with '|'.
    /// Any change to the header, or any family row added, removed or edited, changes the result.
    /// </summary>
    internal static string Version(Dictionary<string, object?> row, IEnumerable<Dictionary<string, object?>> family) => CardRecordValues.Version(new Dictionary<string, object?>
    {
        ["header"] = CardRecordValues.Version(row),
        ["family"] = string.Join('|', family.Select(CardRecordValues.Version)),
    });
    /// <summary>
    /// Lists every card of the company. When restricted is set, only a fixed set of contact and
    /// assignment columns is returned. Otherwise all columns are returned plus Bakiye, the debit
    /// total minus the credit total of the person's movements. Both forms alias PersonelId as id.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(bool restricted, CancellationToken ct)
    {
        var rows = await Read(restricted
            ? "SELECT PersonelId id,Kodu,Adi,Soyad,TckNo,Aktif,IstenAyrildi,DepartmanKodu,GorevKodu,CepTelNo,Adres FROM dbo.Personel WHERE SirketKodu=@company ORDER BY Kodu,PersonelId"
            : "SELECT p.*,p.PersonelId id,b.Bakiye FROM dbo.Personel p OUTER APPLY(SELECT CAST(SUM(ISNULL(h.Borc,0))-SUM(ISNULL(h.Alacak,0)) AS decimal(18,4)) Bakiye FROM dbo.PersonelHareketleri h WHERE h.SirketKodu=@company AND h.PersonelId=p.PersonelId) b WHERE p.SirketKodu=@company ORDER BY p.Kodu,p.PersonelId", null, ct);

        foreach (var row in rows)
        {
            // Binary columns are removed from each row. The keys are copied with ToArray first,
            // because the dictionary cannot be changed while it is being enumerated.
            foreach (var key in row.Where(p => p.Value is byte[]).Select(p => p.Key).ToArray())
            {
                row.Remove(key);
            }
        }

        // A second query gives, per person, the days between the latest PersonelCalisma date and
        // today. The value is null when the person has no work rows.
        var lastActivityOutcome = await Read("SELECT p.PersonelId,DATEDIFF(day,(SELECT MAX(h.Tarih) FROM dbo.PersonelCalisma h WHERE h.PersonelId=p.PersonelId),CONVERT(date,GETDATE())) SonCalismaGunFarki FROM dbo.Personel p WHERE p.SirketKodu=@company", null, ct);
        var activity = lastActivityOutcome.ToDictionary(r => Convert.ToInt32(r["PersonelId"]), r => r.GetValueOrDefault("SonCalismaGunFarki"));
        foreach (var row in rows)
        {
            // The day count is attached through the id alias. A person missing from the second
            // query gets null.
            row["SonCalismaGunFarki"] = activity.GetValueOrDefault(Convert.ToInt32(row["id"]));
        }
        return rows;
    }
    /// <summary>
    /// Inserts or updates a card with its family rows and returns the card id. Documents can be
    /// attached only to a new card, and the personnel code is taken from a numbering template when
    /// none is given. Every step shares one serializable transaction, so a failure in any later
    /// step discards the card write too.
    /// </summary>
    internal async Task<int> Save(PersonnelSave input, Dictionary<string, object?> values, IReadOnlyList<PersonnelField> fields, int user, string name, string department, CancellationToken ct)
    {
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        string? code = null;
        // For a new card, old and family are empty. The version check and the "changed" tests
        // below then treat every submitted value as new.
        var old = input.Id > 0 ? await Row(input.Id, tx, ct) : [];
        var family = input.Id > 0 ? await Family(input.Id, tx, ct) : [];
        if (input.Id > 0 && Version(old, family) != input.Version)
        {
            throw new CardRuleException("Personel veya aile bilgisi başka bir işlemde değişti. Kartı yeniden açın.", 409);
        }
        foreach (var reference in PersonnelReferences.All)
        {
            // Each reference field that is set, non-empty and changed must match exactly one row
            // in its table. Non-global tables are also filtered by company. Unchanged values are
            // not rechecked, so an existing link stays valid even if it would now fail.
            if (values.TryGetValue(reference.Field, out var value) && value is not null && Convert.ToString(value) != "" && !Equals(old.GetValueOrDefault(reference.Field), value) && (await Read($"SELECT [{reference.Id}] FROM dbo.[{reference.Table}] WITH(HOLDLOCK) WHERE {(reference.Global ? "1=1" : "SirketKodu=@company")} AND [{reference.Id}]=@value", tx, ct, ("@value", value))).Count != 1)
            {
                throw new CardRuleException("Personel bağlantısı seçilen şirkete ait değil: " + fields.Single(f => f.Key == reference.Field).Label, 400);
            }
        }
        // Required fields are checked on old values overlaid with submitted ones, so a partial
        // update still passes when the card already has the field.
        var merged = new Dictionary<string, object?>(old);
        foreach (var item in values) { merged[item.Key] = item.Value; }
        PersonnelRules.Required(merged);
        var ns = new ErpNumberScope(company, user, department, 18, 1);
        var numbers = await ErpNumbering.Read(c, tx, ns, ct, true);
        code = Convert.ToString(merged.GetValueOrDefault("Kodu")) ?? "";
        bool generatedCode = code == "";
        // The template chosen is the first standard one with a non-empty preview. With a manual
        // code, the template must also produce that exact code.
        var number = numbers.FirstOrDefault(n => n.Mode == "standard" && n.Preview != "" && (code == "" || n.Preview == code));
        // With no code, the template preview is used and written back into values. Without a
        // usable template, the save stops with 400.
        if (code == "")
        {
            if (number is null) { throw new CardRuleException("Personel kodu otomatik oluşturulamadı. Manuel kod girin veya personel numara şablonunu tanımlayın.", 400); }
            values["Kodu"] = code = number.Preview;
        }
        // Uniqueness is checked only for new cards or changed codes. The lock keeps another
        // transaction from taking the same code before commit.
        if (input.Id == 0 || !Equals(old.GetValueOrDefault("Kodu"), code))
        {
            if ((await Read("SELECT TOP(1) PersonelId FROM dbo.Personel WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND PersonelId<>@id", tx, ct, ("@code", code), ("@id", input.Id))).Count > 0)
            {
                throw new CardRuleException("Bu personel kodu başka bir kartta kullanılmış.", 400);
            }
        }
        foreach (var field in fields.Where(f => f.Kind == "integer" && f.Options?.Length > 0 && values.ContainsKey(f.Key)))
        {
            var value = values[field.Key];
            // Option indexes are range-checked only when the value changed. For example, with
            // three options, a new value of 3 is rejected, while an unchanged stored 3 passes.
            if (Convert.ToString(value, CultureInfo.InvariantCulture) != Convert.ToString(old.GetValueOrDefault(field.Key), CultureInfo.InvariantCulture) && value is int i && (i < 0 || i >= field.Options!.Length)) { throw new ArgumentException(field.Label + " seçimi geçersiz."); }
            var text = field.Key + "Yazi";
            // For the listed fields, the matching text column receives the chosen option label;
            // SK2821GorevId uses SK2821GorevYazi. If the value is not a valid index, the old text
            // is kept. For example, UcretNevi 1 stores Options[1] in UcretNeviYazi.
            if (new[] { "OgrenimDurumu", "IstihdamDurumu", "UcretNevi", "NetBrut", "SGKCikisNedeni", "IskurCikisNedeni", "SK2821GorevId" }.Contains(field.Key)) { if (field.Key == "SK2821GorevId") { text = "SK2821GorevYazi"; } values[text] = value is int o && o >= 0 && o < field.Options!.Length ? field.Options[o] : old.GetValueOrDefault(text); }
        }
        // IsTanimi mirrors GorevKodu whenever GorevKodu is submitted.
        if (values.ContainsKey("GorevKodu")) { values["IsTanimi"] = values["GorevKodu"]; }
        // This may replace Maasi with a computed minimum wage before the schema check and write.
        await ApplyPayroll(input.Id, old, values, tx, ct);
        var schema = await SqlRecordSchema.Read(c, tx, "Personel", timeout, ct);
        values["SirketKodu"] = company;
        values["DuzeltenKullaniciId"] = user;
        values["DuzeltenKullaniciAdiSoyadi"] = name + " · Web App";
        values["DuzeltmeZamani"] = DateTime.Now;
        if (input.Id == 0)
        {
            values["EkleyenKullaniciId"] = user;
            values["EkleyenKullaniciAdiSoyadi"] = name + " · Web App";
            values["EklemeZamani"] = DateTime.Now;
        }
        SqlRecordSchema.Validate(schema, values, input.Id == 0);
        // SqlRecordWriter returns the new id for inserts. The family rows and wage history are
        // written against that id.
        var id = await SqlRecordWriter.Write(c, tx, "Personel", "PersonelId", input.Id, values, timeout, ct);
        await SaveFamily(id, input.Family, family, tx, ct);
        // Wage history is rebuilt from the card as just written, so it reflects any Maasi that
        // ApplyPayroll changed.
        await RecordWageHistory(id, user, tx, ct);
        if (input.Documents is { Length: > 0 })
        {
            // The Documents array is accepted only on creation. Later documents go through the
            // document command.
            if (input.Id != 0) { throw new ArgumentException("Mevcut kart belgelerini belge komutundan ekleyin."); }
            foreach (var document in input.Documents)
            {
                await SaveDocument(new(id, 0, input.Scope, "", document.Name, document.Description, document.Content), false, user, name, tx, ct);
            }
        }
        // A generated code consumes the template that produced it. A manual code is passed to
        // ConsumeSelection together with the template the client reports choosing.
        if (generatedCode) { await ErpNumbering.Consume(c, tx, ns, number!.Mode, number.Id, code, ct); } else { await ErpNumbering.ConsumeSelection(c, tx, ns, input.NumberMode, input.NumberTemplateId, code, input.Id == 0, ct); }
        await ErpBusinessLog.Write(c, tx, timeout, company, user, name, 18, 0, id, "Personel kartı kaydet", input.Id == 0, ct);
        await tx.CommitAsync(ct);
        return id;
    }
    internal static IReadOnlyList<PersonnelField> FamilyCatalog => FamilyFields;
    /// <summary>
    /// Replaces a card's family rows with the submitted set. Rows with an ID are updated, rows
    /// without one are inserted, and earlier rows not kept are deleted. A row with an empty Adi is
    /// skipped, so its earlier row counts as not kept and is removed.
    /// </summary>
    private async Task SaveFamily(int id, Dictionary<string, string>[] incoming, List<Dictionary<string, object?>> previous, SqlTransaction tx, CancellationToken ct)
    {
        // More than 1000 rows are rejected outright.
        if (incoming.Length > 1000) { throw new ArgumentException("Çok fazla aile satırı."); }
        var kept = new HashSet<int>();
        var codes = new HashSet<string>();
        var schema = await SqlRecordSchema.Read(c, tx, "PersonelAile", timeout, ct);
        foreach (var row in incoming)
        {
            if (!string.IsNullOrEmpty(row.GetValueOrDefault("Adi")))
            {
                var key = int.TryParse(row.GetValueOrDefault("ID"), out var parsed) ? parsed : 0;
                // A submitted ID must belong to this card's earlier rows and appear only once.
                // Otherwise access is denied.
                if (key > 0 && (!previous.Any(p => Convert.ToInt32(p["ID"]) == key) || !kept.Add(key))) { throw new ErpAccessDeniedException(); }
                var fields = row.Where(p => p.Key is not ("ID" or "PersonelId")).ToDictionary();
                var parsedRow = PersonnelRules.Parse(FamilyFields, fields);
                var code = Convert.ToString(parsedRow.GetValueOrDefault("TckNo")) ?? "";
                // TckNo must be unique within the submission. A missing TckNo counts as an empty
                // string, so two rows without one also collide.
                if (!codes.Add(code)) { throw new CardRuleException("Aynı TC Kimlik No ile birden fazla aile bireyi kaydedilemez.", 400); }
                parsedRow["PersonelId"] = id;
                SqlRecordSchema.Validate(schema, parsedRow, key == 0);
                await SqlRecordWriter.Write(c, tx, "PersonelAile", "ID", key, parsedRow, timeout, ct);
            }
        }
        // Each earlier row whose ID was not kept is deleted. The delete also filters on
        // PersonelId.
        foreach (var old in previous.Where(r => !kept.Contains(Convert.ToInt32(r["ID"]))))
        {
            await Read("DELETE dbo.PersonelAile WHERE ID=@key AND PersonelId=@id", tx, ct, ("@key", old["ID"]), ("@id", id));
        }
    }
    /// <summary>
    /// Deletes a card or sets its approval. It first checks the version against the card and its
    /// family. On approval, Onay is set, and the approver name and time are set to values, or to
    /// null when approval is withdrawn.
    /// </summary>
    internal async Task Command(PersonnelCommand input, bool delete, int user, string name, CancellationToken ct)
    {
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        var row = await Row(input.Id, tx, ct);
        if (Version(row, await Family(input.Id, tx, ct)) != input.Version) { throw new CardRuleException("Personel değişti. Listeyi yenileyin.", 409); }
        if (delete)
        {
            // PersonnelRules.CanDelete receives whether any movement row exists for the person.
            PersonnelRules.CanDelete(row, (await Read("SELECT TOP(1) PersonelId FROM dbo.PersonelHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE PersonelId=@id", tx, ct, ("@id", input.Id))).Count > 0);
            await Read("DELETE dbo.Personel WHERE SirketKodu=@company AND PersonelId=@id", tx, ct, ("@id", input.Id));
        }
        else { await SqlRecordWriter.Write(c, tx, "Personel", "PersonelId", input.Id, new() { ["Onay"] = input.Approved, ["Onaylayan"] = input.Approved ? name + " · Web App" : null, ["OnayZamani"] = input.Approved ? DateTime.Now : null }, timeout, ct); }
        await ErpBusinessLog.Write(c, tx, timeout, company, user, name, 18, 0, input.Id, delete ? "Personel sil" : "Personel onay değiştir", false, ct, delete);
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// A new attachment store is built on each access. Its callback loads the card through Row, so
    /// any document operation on a person of another company raises access-denied.
    /// </summary>
    private PersonnelAttachmentStore Attachments => new(c, company, timeout, async (id, tx, ct) => { _ = await Row(id, tx, ct); }, "Personel belgesi", false, false);
    internal Task<List<Dictionary<string, object?>>> Documents(int id, SqlTransaction? tx, CancellationToken ct) => Attachments.List(id, tx, ct);
    internal Task<Dictionary<string, object?>> Document(int personnel, int id, SqlTransaction? tx, CancellationToken ct) => Attachments.Document(personnel, id, tx, ct);
    internal Task SaveDocument(PersonnelDocumentSave input, bool delete, int user, string name, CancellationToken ct) => Attachments.Save(input, delete, user, name, ct);
    /// <summary>
    /// This overload joins the caller's transaction, so Save can add documents for a new card
    /// before commit.
    /// </summary>
    internal Task SaveDocument(PersonnelDocumentSave input, bool delete, int user, string name, SqlTransaction tx, CancellationToken ct) => Attachments.Save(input, delete, user, name, tx, ct);
    /// <summary>
    /// Gathers the inputs for a payroll calculation for one person and period. This covers the
    /// card, company constants, law, insurance and SSK code tables, the year's time sheets, family
    /// rows and allowance totals. An id of 0 gives empty person-specific lists.
    /// </summary>
    internal async Task<PersonnelPayroll.Erp_EntitiyEntities> Payroll(int id, int month, int year, SqlTransaction tx, CancellationToken ct)
    {
        var card = id > 0 ? await Row(id, tx, ct) : null;
        var constants = DeserializeRecords<PersonnelPayrollModel.PersonelBordroSabitleri>(await Read("SELECT * FROM dbo.PersonelBordroSabitleri WHERE SirketKodu=@company", tx, ct));
        var allowanceDefinitions = await SqlRecordSchema.Read(c, tx, "PersonelHarcirahHareket", timeout, ct);
        // The allowance table's column names come from the schema. Rows are read only when the
        // table reports columns, and the company filter is added only when it has a SirketKodu
        // column.
        var allowanceNames = allowanceDefinitions.Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var allowanceRows = id > 0 && allowanceNames.Count > 0
            ? await Read("SELECT h.* FROM dbo.PersonelHarcirahHareket h JOIN dbo.Personel p ON p.PersonelId=h.PersonelId AND p.SirketKodu=@company WHERE h.PersonelId=@id AND h.Ay=@month AND h.Yil=@year" + (allowanceNames.Contains("SirketKodu") ? " AND h.SirketKodu=@company" : ""), tx, ct, ("@id", id), ("@month", month), ("@year", year))
            : new List<Dictionary<string, object?>>();
        decimal dynamicDailyLimit = 0;
        if (allowanceRows.Count > 0)
        {
            // The daily allowance limit comes from the active domestic scale for the year when
            // that table exists. If the result is not positive, the month's
            // HarcirahYurtIciGunlukLimit constant is used, and 0 when there is none.
            if ((await SqlRecordSchema.Read(c, tx, "HarcirahHCetveliYurtIci", timeout, ct)).Count > 0)
            {
                var scales = await Read("SELECT * FROM dbo.HarcirahHCetveliYurtIci WHERE Yil=@year AND Aktif=1", tx, ct, ("@year", year));
                dynamicDailyLimit = PersonnelAllowanceRules.Daily(card, scales, 0);
            }
            if (dynamicDailyLimit <= 0) { dynamicDailyLimit = constants.FirstOrDefault(s => s.Ay == month && s.Yil == year)?.HarcirahYurtIciGunlukLimit ?? 0; }
        }
        // Two sets of allowance totals are returned from the same rows. One uses limit 0 with
        // false, the other uses the computed limit with true.
        return new()
        {
            Company = company,
            Personel = card is null ? [] : DeserializeRecords<PersonnelPayrollModel.Personel>([card]),
            PersonelBordroSabitleri = constants,
            PersonelKanunTanimlari = DeserializeRecords<PersonnelPayrollModel.PersonelKanunTanimlari>(await Read("SELECT * FROM dbo.PersonelKanunTanimlari", tx, ct)),
            PersonelSigortaKodlari = DeserializeRecords<PersonnelPayrollModel.PersonelSigortaKodlari>(await Read("SELECT * FROM dbo.PersonelSigortaKodlari", tx, ct)),
            PersonelSSKGrupKodlari = DeserializeRecords<PersonnelPayrollModel.PersonelSSKGrupKodlari>(await Read("SELECT * FROM dbo.PersonelSSKGrupKodlari", tx, ct)),
            PersonelPuantaj = id > 0 ? DeserializeRecords<PersonnelPayrollModel.PersonelPuantaj>(await Read("SELECT * FROM dbo.PersonelPuantaj WHERE PersonelId=@id AND Yil=@year", tx, ct, ("@id", id), ("@year", year))) : [],
            PersonelAile = id > 0 ? DeserializeRecords<PersonnelPayrollModel.PersonelAile>(await Family(id, tx, ct)) : [],
            PersistedAllowances = PersonnelAllowanceRules.Totals(allowanceRows, 0, false, allowanceNames),
            RecalculatedAllowances = PersonnelAllowanceRules.Totals(allowanceRows, dynamicDailyLimit, true, allowanceNames),
        };
    }
    /// <summary>
    /// Recomputes Maasi only for a minimum-wage card. This happens when AsgariUcret, taken from the
    /// submitted or stored value, is a true bool and AsgariUcret, NetBrut, UcretNevi or Maasi was
    /// submitted with a different value.
    /// </summary>
    private async Task ApplyPayroll(int id, Dictionary<string, object?> old, Dictionary<string, object?> values, SqlTransaction tx, CancellationToken ct)
    {
        object? Value(string key) => values.TryGetValue(key, out var value) ? value : old.GetValueOrDefault(key);
        // A key counts as changed only if it was submitted. Values are compared as invariant
        // strings, so 1 and "1" are equal.
        bool Changed(string key) => values.TryGetValue(key, out var value) && Convert.ToString(value, CultureInfo.InvariantCulture) != Convert.ToString(old.GetValueOrDefault(key), CultureInfo.InvariantCulture);
        if (Value("AsgariUcret") is not bool minimum || !minimum || !new[] { "AsgariUcret", "NetBrut", "UcretNevi", "Maasi" }.Any(Changed)) { return; }
        var now = DateTime.Today;
        var payroll = await Payroll(id, now.Month, now.Year, tx, ct);
        // The minimum is computed from today's period. NetBrut defaults to 1 and UcretNevi to 0
        // when neither the request nor the card has them. The result replaces any submitted Maasi.
        values["Maasi"] = PersonnelPayroll.PersonnelPayrollRules.Minimum(payroll, id, Convert.ToInt32(Value("NetBrut") ?? 1), Convert.ToInt32(Value("UcretNevi") ?? 0));
    }
    /// <summary>
    /// An id of 0 lists movements of all the company's personnel. The join also limits rows to
    /// cards of this company.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Movements(int id, CancellationToken ct) => Read("SELECT h.*,h.ID id,p.Kodu PKodu,CONCAT(p.Adi,N' ',p.Soyad) PAdi\r\nFROM dbo.PersonelHareketleri h JOIN dbo.Personel p ON p.PersonelId=h.PersonelId AND p.SirketKodu=@company\r\nWHERE h.SirketKodu=@company AND (@id=0 OR h.PersonelId=@id) ORDER BY h.Tarih,h.ID", null, ct, ("@id", id));
    /// <summary>
    /// Work rows carry no company column here. They are limited to the company through the join on
    /// Personel, and the shift text falls back to an empty string.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Work(int id, CancellationToken ct) => Read("SELECT h.*,h.Id id,p.Kodu PKodu,CONCAT(p.Adi,N' ',p.Soyad) PAdi,p.Adres,ISNULL(v.Aciklama,N'') Vardiya\r\nFROM dbo.PersonelCalisma h JOIN dbo.Personel p ON p.PersonelId=h.PersonelId AND p.SirketKodu=@company\r\nLEFT JOIN dbo.PersonelVardiya v ON v.Id=h.VardiyaId AND v.SirketKodu=@company\r\nWHERE (@id=0 OR h.PersonelId=@id) ORDER BY h.Tarih DESC,h.Id DESC", null, ct, ("@id", id));
    internal Task<List<Dictionary<string, object?>>> Assets(int id, CancellationToken ct) => Read("SELECT d.*,z.Id id,z.Id ZimmetId,z.PersonelId,z.Miktar,p.Kodu PKodu,p.Adi PAdi\r\nFROM dbo.DemirBasZimmetleri z JOIN dbo.Personel p ON p.PersonelId=z.PersonelId AND p.SirketKodu=@company\r\nJOIN dbo.Demirbaslar d ON d.Id=z.DemirbasId AND d.SirketKodu=@company\r\nWHERE z.SirketKodu=@company AND (@id=0 OR z.PersonelId=@id) ORDER BY p.Kodu,z.Id", null, ct, ("@id", id));
    /// <summary>
    /// A record is returned if any of Tarih, GirisSaatiDt or CikisSaatiDt falls in the half-open
    /// range [from, until), with each bound optional. When both bounds are null, every record is
    /// returned. Konum removes the entry and exit suffixes from the location name.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Attendance(int id, DateTime? from, DateTime? until, CancellationToken ct) => Read("SELECT k.Id id,k.Id,k.KonumId,k.PersonelId,k.Tarih,k.GirisSaati,k.CikisSaati,k.GirisSaatiDt,k.CikisSaatiDt,k.MerkezId,k.PuantajAktarildi,\r\np.Kodu PersonelKodu,LTRIM(RTRIM(CONCAT(p.Adi,N' ',p.Soyad))) PersonelAdi,\r\nl.Adi KonumAdi,REPLACE(REPLACE(REPLACE(l.Adi,N' GİRİŞİ',N''),N' ÇIKIŞI',N''),N' GİRİŞ/ÇIKIŞ',N'') Konum,\r\nCASE l.GirisCikisTuru WHEN 1 THEN N'GİRİŞ' WHEN 2 THEN N'ÇIKIŞ' WHEN 3 THEN N'GİRİŞ/ÇIKIŞ' ELSE N'' END GirisCikisTuru\r\nFROM dbo.PersonelDevamKontrolMerkezKayitlari k JOIN dbo.Personel p ON p.PersonelId=k.PersonelId AND p.SirketKodu=@company\r\nLEFT JOIN dbo.PersonelDevamKontrolKonumlari l ON l.Id=k.KonumId AND l.SirketKodu=@company\r\nWHERE k.SirketKodu=@company AND (@id=0 OR k.PersonelId=@id) AND\r\n((k.Tarih IS NOT NULL AND (@from IS NULL OR k.Tarih>=@from) AND (@until IS NULL OR k.Tarih<@until)) OR\r\n(k.GirisSaatiDt IS NOT NULL AND (@from IS NULL OR k.GirisSaatiDt>=@from) AND (@until IS NULL OR k.GirisSaatiDt<@until)) OR\r\n(k.CikisSaatiDt IS NOT NULL AND (@from IS NULL OR k.CikisSaatiDt>=@from) AND (@until IS NULL OR k.CikisSaatiDt<@until)) OR\r\n(@from IS NULL AND @until IS NULL)) ORDER BY k.Tarih,k.Id", null, ct, ("@id", id), ("@from", from), ("@until", until));
    /// <summary>
    /// Keeps one open wage-history row that matches the card. If the latest open row already
    /// matches on amount, wage kind, net or gross, and workplace, nothing is written. Otherwise
    /// that row is closed at the current time and a new open row is added.
    /// </summary>
    internal async Task RecordWageHistory(int id, int user, SqlTransaction tx, CancellationToken ct)
    {
        var card = await Row(id, tx, ct);
        var current = (await Read("SELECT TOP(1) * FROM dbo.PersonelUcretGecmisi WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND PersonelId=@id AND Bitis IS NULL ORDER BY Id DESC", tx, ct, ("@id", id))).SingleOrDefault();
        // Fallbacks of -1 and 0 make a null on both sides compare as equal. A missing Tutar or
        // Maasi compares as 0.
        if (current is not null && Val(current, "Tutar") == Val(card, "Maasi") && Int(current, "UcretNevi", -1) == Int(card, "UcretNevi", -1) && Int(current, "NetBrut", -1) == Int(card, "NetBrut", -1) && Int(current, "IsyeriId", 0) == Int(card, "IsyeriId", 0)) { return; }
        var now = DateTime.Now;
        // The old row is closed and the new one starts at the same instant, so the periods do not
        // overlap.
        if (current is not null) { await SqlRecordWriter.Write(c, tx, "PersonelUcretGecmisi", "Id", Convert.ToInt32(current["Id"]), new() { ["Bitis"] = now, ["GuncelleyenKullaniciId"] = user, ["GuncellemeTarihi"] = now }, timeout, ct); }
        await SqlRecordWriter.Write(c, tx, "PersonelUcretGecmisi", "Id", 0, new()
        {
            ["SirketKodu"] = company,
            ["PersonelId"] = id,
            ["IsyeriId"] = card.GetValueOrDefault("IsyeriId"),
            ["Baslangic"] = now,
            ["UcretNevi"] = card.GetValueOrDefault("UcretNevi"),
            ["NetBrut"] = card.GetValueOrDefault("NetBrut"),
            ["Tutar"] = card.GetValueOrDefault("Maasi"),
            ["Aciklama"] = "Personel kartı kayıt · Web App",
            ["OlusturanKullaniciId"] = user,
            ["OlusturmaTarihi"] = now,
        }, timeout, ct);
    }

    /// <summary>
    /// Field catalog used to parse submitted family rows. The option lists define the allowed text
    /// values, and FamilyCatalog exposes the same array.
    /// </summary>
    private static readonly PersonnelField[] FamilyFields = [
        new("Adi", "Adı Soyadı"), new("TckNo", "TC Kimlik No"), new("DogumTarihi", "Doğum Tarihi", "", "date"),
        new("DogumYeri", "Doğum Yeri"), new("Yakınligi", "Yakınlığı", "", "text", ["Eşi", "Oğlu", "Kızı", "Torunu", "Babası", "Annesi", "Kardeşi", "Kendisi"]),
        new("CocukIseDurumu", "Çocuk İşe Durumu", "", "text", ["Öz", "Üvey", "Evlat Edinilmiş", "Nafakası Sağlanılan Çocuk"]), new("Cinsiyet", "Cinsiyet", "", "text", ["Erkek", "Kadın"]),
        new("BabaAdi", "Baba Adı"), new("AnaAdi", "Anne Adı"), new("Uyrugu", "Uyruğu", "", "text", ["T.C.", "Yabancı"]), new("AdresKarttan", "Adres Karttan", "", "boolean"), new("Adres", "Adres"),
        new("CepTel", "Cep Tel"), new("AgiTabii", "AGİ Tabi", "", "boolean")];
    /// <summary>
    /// Maps row dictionaries onto typed models by serializing them to a JSON element and
    /// deserializing. With default options, key matching is case-sensitive and keys without a
    /// matching property are dropped.
    /// </summary>
    internal static List<T> DeserializeRecords<T>(List<Dictionary<string, object?>> rows) => System.Text.Json.JsonSerializer.Deserialize<List<T>>(System.Text.Json.JsonSerializer.SerializeToElement(rows))!;
    /// <summary>
    /// Null or missing values count as 0, and any other value goes through Convert.ToDecimal.
    /// </summary>
    internal static decimal Val(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is null ? 0 : Convert.ToDecimal(row[key]);
    /// <summary>
    /// Returns the fallback for null or missing values and otherwise converts with Convert.ToInt32.
    /// </summary>
    internal static int Int(Dictionary<string, object?> row, string key, int fallback) => row.GetValueOrDefault(key) is null ? fallback : Convert.ToInt32(row[key]);
}

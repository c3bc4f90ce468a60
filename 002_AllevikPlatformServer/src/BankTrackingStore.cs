using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A bank tracking row as its form saves it: Values holds each field as text, Parent ties a
/// child row (DBS record, loan plan) to its parent. Id 0 adds one.
/// </summary>
internal sealed record BankTrackingSave(int Id, string Scope, string Version, int Parent, Dictionary<string, string?> Values);

/// <summary>Deletes one tracking row opened with that version.</summary>
internal sealed record BankTrackingCommand(int Id, string Scope, string Version);

/// <summary>
/// The rows of the bank tracking screens (see BankTracking) of the signed-in company. approved
/// lets the user change rows marked approved (Onaylandi), connectedUpdate carries a DBS record's
/// amount and due onto the customer movement waiting for it, hidden shows and sets hidden rows.
/// </summary>
internal sealed class BankTrackingStore(SqlConnection connection, BankContext bank, int timeout, bool approved, bool connectedUpdate, bool hidden)
{
    string Scope => $"{bank.UserId}:{bank.Company}:{bank.CompanyId}";

    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string, object?)[] values)
        => SqlRowReader.Read(connection, tx, sql, timeout, ct, values.Prepend(("@company", bank.Company)).ToArray());

    /// <summary>
    /// Outside unrestricted access a row needs its department and authority code (when it has
    /// them) to be the user's; a hidden row needs the hidden right.
    /// </summary>
    bool Visible(Dictionary<string, object?> r) => (hidden || r.GetValueOrDefault("GizliBelge") is not true)
        && (bank.Access.Unrestricted || (!r.ContainsKey("BolumKodu") || string.IsNullOrEmpty(Convert.ToString(r["BolumKodu"])) || bank.Access.Departments.Contains(Convert.ToString(r["BolumKodu"])!))
            && (!r.ContainsKey("YetkiKodu") || string.IsNullOrEmpty(Convert.ToString(r["YetkiKodu"])) || bank.Access.Codes.Contains(Convert.ToString(r["YetkiKodu"])!)));

    /// <summary>Decimals as invariant strings, so 1234.5 stays "1234.5".</summary>
    internal static Dictionary<string, object?> Exact(Dictionary<string, object?> row) => AccountingVoucherStore.Exact(row);

    /// <summary>The kind's rows (a child kind: the parent's), at most 10,000.</summary>
    internal async Task<List<Dictionary<string, object?>>> List(string kind, int parent, CancellationToken ct)
    {
        var mode = BankTracking.Mode(kind);
        if (mode.Parent is not null && parent < 1) throw new ArgumentException("Üst kayıt seçin.");
        var rows = await Rows(null, $"SELECT TOP(10001) * FROM dbo.[{mode.Table}] WHERE SirketKodu=@company" + (mode.Parent is null ? "" : $" AND [{mode.Parent}]=@parent") + $" ORDER BY [{mode.Key}]", ct, ("@parent", parent));
        if (rows.Count > 10000) throw new CardRuleException("10.000'den fazla kayıt var; liste kısmi gösterilmedi.", 409);
        return rows.Where(Visible).ToList();
    }

    internal async Task<string?> DbsDefinitionNumber(int definition, CancellationToken ct)
        => Convert.ToString((await Rows(null, "SELECT No FROM dbo.BankaDbsTanimlari WHERE Id=@id AND SirketKodu=@company", ct, ("@id", definition))).SingleOrDefault()?.GetValueOrDefault("No"));

    /// <summary>Id 0 opens an empty row; a copy comes back without its key, as a new row.</summary>
    internal async Task<object> Open(string kind, int id, CancellationToken ct, bool copy = false)
    {
        var mode = BankTracking.Mode(kind);
        var row = id == 0 ? new Dictionary<string, object?>() : await Read(null, mode, id, ct);
        var values = mode.Fields.ToDictionary(f => f, f => row.GetValueOrDefault(f));
        return new { id = copy ? 0 : id, Scope, version = CashCardStore.Version(copy ? new Dictionary<string, object?>() : row), parent = mode.Parent is null ? null : row.GetValueOrDefault(mode.Parent), values = Exact(values) };
    }

    /// <summary>The bank accounts and banks the user reaches, for the form's choices.</summary>
    internal async Task<object> Catalog(string kind, CancellationToken ct)
    {
        BankTracking.Mode(kind);
        var read = new BankReadStore(connection, bank, timeout);
        return new { accounts = await read.Cards(false, ct), (await read.Catalog(ct)).Banks, (await read.Catalog(ct)).Departments };
    }

    /// <summary>
    /// Only the kind's fields are written, each as its column's type. The version the row was
    /// opened with must still hold, and an approved row changes only with the approved right.
    /// </summary>
    internal async Task<int> Save(string kind, BankTrackingSave input, CancellationToken ct)
    {
        var mode = BankTracking.Mode(kind);
        if (input.Scope != Scope) throw new CardRuleException("Şirket veya kullanıcı oturumu değişti. Kaydı yeniden açın.", 409);
        if (input.Id < 0 || input.Values is null || input.Values.Keys.Any(k => !mode.Fields.Contains(k))) throw new ArgumentException("Banka takip kaydı alanı geçersiz.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var old = input.Id == 0 ? new Dictionary<string, object?>() : await Read(tx, mode, input.Id, ct);
        if (input.Version != CashCardStore.Version(old)) throw new CardRuleException("Kayıt değişti. Yeniden açın.", 409);
        if (old.GetValueOrDefault("Onaylandi") is true && !approved) throw new CardRuleException("Onaylanmış kayıt değiştirilemez.", 409);
        var schema = await SqlRecordSchema.Read(connection, tx, mode.Table, timeout, ct);
        var values = input.Values.ToDictionary(p => p.Key, p => BankCardStore.Value(schema, p.Key, p.Value));
        values["SirketKodu"] = bank.Company;
        if (mode.Parent is not null)
        {
            await Read(tx, BankTracking.Modes.Single(m => Child(m) == mode), input.Parent, ct);
            if (input.Id > 0 && Convert.ToInt32(old[mode.Parent] ?? 0) != input.Parent) throw new ArgumentException("Kaydın üst kaydı değiştirilemez.");
            values[mode.Parent] = input.Parent;
        }
        if (!Visible(values)) throw new ErpAccessDeniedException();
        SqlRecordSchema.Validate(schema, values, input.Id == 0);
        var id = await SqlRecordWriter.Write(connection, tx, mode.Table, mode.Key, input.Id, values, timeout, ct);
        if (connectedUpdate && mode.Kind == "dbs-records" && input.Id > 0)
            await Rows(tx, "UPDATE dbo.CariHareketleri SET Tutar=@amount,Vade=@due WHERE SirketKodu=@company AND DbsKayitId=@id AND Turu IN(77,78)", ct, ("@amount", values.GetValueOrDefault("Tutar") ?? old.GetValueOrDefault("Tutar")), ("@due", values.GetValueOrDefault("VadeTarihi") ?? old.GetValueOrDefault("VadeTarihi")), ("@id", id));
        await ErpBusinessLog.Write(connection, tx, timeout, bank.Company, bank.UserId, bank.UserName, 7, 13, id, mode.Title + " kaydedildi", input.Id == 0, ct);
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>What a delete would remove: the row, its child rows and the bank movements pointing at it.</summary>
    internal async Task<object> DeletePreview(string kind, int id, CancellationToken ct)
    {
        var mode = BankTracking.Mode(kind);
        var row = await Read(null, mode, id, ct);
        int count = Child(mode) is { } child ? (await Rows(null, $"SELECT [{child.Key}] FROM dbo.[{child.Table}] WHERE SirketKodu=@company AND [{child.Parent}]=@id", ct, ("@id", id))).Count : 0;
        return new { id, Scope, version = CashCardStore.Version(row), children = count, row = Exact(row) };
    }

    /// <summary>A row with child rows can't be deleted; an approved one only with the approved right.</summary>
    internal async Task Delete(string kind, BankTrackingCommand input, CancellationToken ct)
    {
        var mode = BankTracking.Mode(kind);
        if (input.Scope != Scope) throw new CardRuleException("Şirket veya kullanıcı oturumu değişti. Listeyi yenileyin.", 409);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var row = await Read(tx, mode, input.Id, ct);
        if (input.Version != CashCardStore.Version(row)) throw new CardRuleException("Kayıt değişti. Listeyi yenileyin.", 409);
        if (row.GetValueOrDefault("Onaylandi") is true && !approved) throw new CardRuleException("Onaylanmış kayıt silinemez.", 409);
        if (Child(mode) is { } child && (await Rows(tx, $"SELECT TOP(1) [{child.Key}] FROM dbo.[{child.Table}] WITH(HOLDLOCK) WHERE SirketKodu=@company AND [{child.Parent}]=@id", ct, ("@id", input.Id))).Count > 0)
            throw new CardRuleException("Alt kaydı olan kayıt silinemez.", 409);
        await Rows(tx, $"DELETE dbo.[{mode.Table}] WHERE [{mode.Key}]=@id AND SirketKodu=@company", ct, ("@id", input.Id));
        await ErpBusinessLog.Write(connection, tx, timeout, bank.Company, bank.UserId, bank.UserName, 7, 13, input.Id, mode.Title + " silindi", false, ct, true);
        await tx.CommitAsync(ct);
    }

    /// <summary>The POS terminal's unresolved card collections (type 22 bank movements).</summary>
    internal async Task<List<Dictionary<string, object?>>> PosMovements(int id, CancellationToken ct)
    {
        await Read(null, BankTracking.Mode("pos"), id, ct);
        var rows = await Rows(null, "SELECT TOP(10001) h.* FROM dbo.BankaHareketleri h WHERE h.SirketKodu=@company AND h.VisaPosId=@id AND h.Turu=22 AND ISNULL(h.VisaPosCozuldu,0)=0 ORDER BY h.Tarih,h.ID", ct, ("@id", id));
        if (rows.Count > 10000) throw new CardRuleException("10.000'den fazla POS hareketi var; liste kısmi gösterilmedi.", 409);
        return rows.Where(Visible).ToList();
    }

    /// <summary>DBS definitions hold DBS records, loans hold their payment plans.</summary>
    static BankTrackingMode? Child(BankTrackingMode mode) => mode.Kind switch { "dbs" => BankTracking.Mode("dbs-records"), "loans" => BankTracking.Mode("loan-plans"), _ => null };

    /// <summary>A missing row, one of another company and one out of the user's reach are all denied.</summary>
    async Task<Dictionary<string, object?>> Read(SqlTransaction? tx, BankTrackingMode mode, int id, CancellationToken ct)
    {
        var row = (await Rows(tx, $"SELECT * FROM dbo.[{mode.Table}]{(tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)")} WHERE [{mode.Key}]=@id AND SirketKodu=@company", ct, ("@id", id))).SingleOrDefault();
        if (row is null || !Visible(row)) throw new ErpAccessDeniedException();
        return row;
    }
}

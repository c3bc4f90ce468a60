/*
 * Deletes single movement lines of customer vouchers and counts voucher prints. Every operation
 * goes through Atomic, which checks the user and company, opens the company connection and runs
 * the work in a serializable transaction committed only on success. Read locks the voucher, its
 * lines of one type and their customers, and hashes header and lines into a version. The preview
 * hands that version out. The delete re-reads under lock and proceeds only if the version still
 * matches.
 */
namespace Allevik.Platform.Server;

using System.Data; using System.Globalization; using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

/// <summary>
/// Deletes one movement line of a customer (cari) voucher. Version is the one the preview handed
/// out; numeric fields may arrive as JSON strings.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CustomerVoucherMovementDelete(int VoucherId, int MovementId, int Type, string Version, bool Confirmed = false);

/// <summary>
/// Customer vouchers (CariHareketFisleri, module 2) and their movement lines (CariHareketleri with
/// HareketModul 2 and HareketBelgeId the voucher id): deleting a line and recording a print.
/// </summary>
internal sealed class CustomerVoucherService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Version is computed from Header and Lines together, so a change to either alters it.
    /// </summary>
    private sealed record Graph(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, Dictionary<string, object?> Movement, string Version);

    /// <summary>
    /// An absent or null value counts as 0.
    /// </summary>
    private static int I(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);

    /// <summary>
    /// Without configured settings there is no real company connection, so the call fails with 409
    /// before rights load. A missing active user, or a company the user may not use, is denied.
    /// </summary>
    private async Task<BankContext> Access(CancellationToken ct)
    {
        if (!settings.Configured) throw new CardRuleException("Cari fiş işlemleri gerçek şirket bağlantısı gerektirir.", 409);
        var access = await menu.CariYetkileriniYukleAsync(ct); var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access);
    }

    private async Task<T> Atomic<T>(Func<SqlConnection, SqlTransaction, BankContext, Task<T>> action, CancellationToken ct)
    {
        var context = await Access(ct);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The transaction is committed only after the action returns. If the action throws,
        // disposal rolls it back, so no partial delete or count remains.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var value = await action(c, t, context);
        await t.CommitAsync(ct);
        return value;
    }

    /// <summary>
    /// Locks the voucher, all its lines of the same type and their customers. A missing voucher, a
    /// line of another voucher and a customer out of the user's scope all read as access denied.
    /// </summary>
    private async Task<Graph> Read(SqlConnection c, SqlTransaction t, BankContext context, int voucherId, int movementId, int type, CancellationToken ct)
    {
        if (voucherId <= 0 || movementId <= 0 || type <= 0) throw new ArgumentException("Silinecek cari fiş hareketini seçin.");
        // UPDLOCK with HOLDLOCK keeps the header locked until commit. A voucher of another type or
        // company gives no row and is denied.
        var header = (await SqlRowReader.Read(c, t, "SELECT * FROM dbo.CariHareketFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company AND Turu=@type", settings.CommandTimeoutSeconds, ct,
            ("@id", voucherId), ("@company", context.Company), ("@type", type))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var lines = await SqlRowReader.Read(c, t, "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=2 AND HareketBelgeId=@id AND SirketKodu=@company AND Turu=@type ORDER BY ID", settings.CommandTimeoutSeconds, ct,
            ("@id", voucherId), ("@company", context.Company), ("@type", type));
        // The target must be among the locked lines, so an id from another voucher or type, or a
        // voucher with no lines, is denied.
        var movement = lines.SingleOrDefault(l => I(l, "ID") == movementId) ?? throw new ErpAccessDeniedException();
        var customers = await SqlRowReader.Read(c, t, SqlXmlList.Materialize("@ids") + "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId IN(SELECT CONVERT(int,value) FROM " + SqlXmlList.Rows("@ids") + ")", settings.CommandTimeoutSeconds, ct,
            ("@company", context.Company), ("@ids", SqlXmlList.Serialize(lines.Select(l => I(l, "CariId")).Distinct())));
        // Each distinct customer on the lines must exist in the company and be in scope. Lines on
        // customers 5, 5 and 7 need two cards; if only card 5 is found, the counts 1 and 2 differ
        // and the call is denied.
        if (customers.Count != lines.Select(l => I(l, "CariId")).Distinct().Count() || customers.Any(r => !CrmCustomerScope.Allows(r, context.Access))) throw new ErpAccessDeniedException();
        return new(header, lines, movement, AccountingVoucherStore.Version(new { header, lines }));
    }

    internal Task<object> MovementDeletePreview(int voucherId, int movementId, int type, CancellationToken ct) => Atomic<object>(async (c, t, context) =>
    {
        var g = await Read(c, t, context, voucherId, movementId, type, ct);
        // Decimals go out as invariant strings. Remaining and voucherDeleted tell the client
        // whether this line is the voucher's last.
        return new
        {
            voucherId, movementId, type, version = g.Version, number = Convert.ToString(g.Header.GetValueOrDefault("No"), CultureInfo.InvariantCulture) ?? "",
            movement = g.Movement.ToDictionary(p => p.Key, p => p.Value is decimal n ? n.ToString(CultureInfo.InvariantCulture) : p.Value),
            remaining = g.Lines.Count - 1, voucherDeleted = g.Lines.Count == 1
        };
    }, ct);

    /// <summary>
    /// Removes the line and its payment rows. The last line takes the voucher with it; otherwise
    /// the voucher's Tutar becomes the sum of the lines left.
    /// </summary>
    internal async Task<object> MovementDelete(CustomerVoucherMovementDelete input, CancellationToken ct)
    {
        // Unconfirmed input is rejected before any access check or connection.
        if (input is null || !input.Confirmed) throw new ArgumentException("Cari fiş hareketi silmeyi onaylayın.");
        return await Atomic<object>(async (c, t, context) =>
        {
            var g = await Read(c, t, context, input.VoucherId, input.MovementId, input.Type, ct);
            // Any change to the header, or to a line of this type, since the preview alters the
            // version and yields 409.
            if (g.Version != input.Version) throw new CardRuleException("Cari fiş silme önizlemesinden sonra değişti; önizlemeyi yenileyin.", 409);
            // The movement's payment rows are deleted before the movement itself, in the same
            // batch and transaction.
            await SqlRowReader.Read(c, t, "DELETE FROM dbo.OdemeHareketleri WHERE CariHareketId=@m AND SirketKodu=@company; DELETE FROM dbo.CariHareketleri WHERE ID=@m AND SirketKodu=@company; SELECT @@ROWCOUNT n", settings.CommandTimeoutSeconds, ct,
                ("@m", input.MovementId), ("@company", context.Company));
            var left = g.Lines.Where(l => I(l, "ID") != input.MovementId).ToList();
            // Left comes from the locked read, so it matches the rows still stored. With lines of
            // 100, 250 and 50 and the 250 deleted, Tutar becomes 150; a null Tutar counts as 0.
            if (left.Count == 0)
                await SqlRowReader.Read(c, t, "DELETE FROM dbo.CariHareketFisleri WHERE ID=@id AND SirketKodu=@company; SELECT @@ROWCOUNT n", settings.CommandTimeoutSeconds, ct, ("@id", input.VoucherId), ("@company", context.Company));
            else
                await SqlRowReader.Read(c, t, "UPDATE dbo.CariHareketFisleri SET Tutar=@total WHERE ID=@id AND SirketKodu=@company; SELECT @@ROWCOUNT n", settings.CommandTimeoutSeconds, ct,
                    ("@total", left.Sum(l => Convert.ToDecimal(l.GetValueOrDefault("Tutar") ?? 0m))), ("@id", input.VoucherId), ("@company", context.Company));
            // The log keeps the deleted line's Tutar as its old value, in invariant culture.
            await ErpBusinessLog.Write(c, t, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, 2, input.Type, input.VoucherId, "Cari fiş hareketi silme", false, ct, delete: true,
                oldValues: Convert.ToString(g.Movement.GetValueOrDefault("Tutar"), CultureInfo.InvariantCulture));
            return new { deleted = true, voucherDeleted = left.Count == 0, remaining = left.Count };
        }, ct);
    }

    /// <summary>
    /// Counts one print of the voucher (YazdirilmaSayisi, as bank vouchers keep it) and logs it.
    /// </summary>
    internal Task RecordPrint(int id, CancellationToken ct) => Atomic<object>(async (c, t, context) =>
    {
        // A null YazdirilmaSayisi counts as 0 before the increment.
        var rows = await SqlRowReader.Read(c, t, "UPDATE dbo.CariHareketFisleri SET YazdirilmaSayisi=ISNULL(YazdirilmaSayisi,0)+1 WHERE ID=@id AND SirketKodu=@company; SELECT @@ROWCOUNT n", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Company));
        // No updated row, as for an id not in the active company, is denied.
        if (I(rows.Single(), "n") != 1) throw new ErpAccessDeniedException();
        await ErpBusinessLog.Write(c, t, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, 2, 10, id, "Cari fiş yazdırma", false, ct);
        return true;
    }, ct);
}

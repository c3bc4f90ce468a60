using System.Data;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>Journal renumbering (yevmiye numaralandırma) through JournalNumberingStore.</summary>
internal sealed partial class AccountingVoucherService
{
    /// <summary>The journal renumbering screen's program.</summary>
    internal const string JournalProgram = "13-2-3";

    JournalNumberingStore JournalStore(SqlConnection c, SqlTransaction? t, AccountingVoucherContext context)
        => new(c, t, context.Bank.Company, context.Bank.CompanyId, context.Bank.UserId, context.Bank.UserName, settings.CommandTimeoutSeconds);

    /// <summary>The range is checked before the session, so a bad range is refused in demo too.</summary>
    internal async Task<object> JournalPreview(JournalNumberingRequest input, CancellationToken ct)
    {
        JournalNumberingStore.Validate(input);
        var context = await Context(JournalProgram, "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await JournalStore(c, null, context).Preview(input, ct);
    }

    /// <summary>The store locks and renumbers the range inside one serializable transaction.</summary>
    internal async Task<object> JournalSave(JournalNumberingSave input, CancellationToken ct)
    {
        JournalNumberingStore.Validate(new(input.Start, input.End, input.LastNumber));
        var context = await Context(JournalProgram, "Duzenle", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var result = await JournalStore(c, t, context).Save(input, ct);
        await t.CommitAsync(ct);
        return result;
    }
}

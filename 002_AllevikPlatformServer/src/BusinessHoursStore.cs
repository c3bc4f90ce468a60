using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// A company's working calendar (dbo.IsletmeCalismaTakvimi) with the counts of its weekly hours
/// and of the hours of its open exceptions.
/// </summary>
internal sealed record BusinessHoursCalendar(int Id, string Code, string Name, bool Active, DateTime ValidFrom, DateTime? ValidTo, int WeeklyHours, int ExceptionHours);

/// <summary>
/// Reads working calendars of one company from its own database.
/// </summary>
internal sealed class BusinessHoursStore(SqlConnection connection, int timeout, string company)
{
    /// <summary>
    /// The calendar and its weekly hour rows. A calendar of another company is not found.
    /// </summary>
    internal async Task<(BusinessHoursCalendar, List<Dictionary<string, object?>>)> Open(int id, SqlTransaction? transaction, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(connection, transaction,
            "SELECT t.Id,t.Kod,t.Ad,t.Aktif,t.GecerlilikBaslangici,t.GecerlilikBitisi,(SELECT COUNT(*) FROM dbo.IsletmeCalismaTakvimiSaat s WHERE s.TakvimId=t.Id) WeeklyHours,(SELECT COUNT(*) FROM dbo.IsletmeCalismaTakvimiIstisna e JOIN dbo.IsletmeCalismaTakvimiIstisnaSaat s ON s.IstisnaId=e.Id WHERE e.TakvimId=t.Id AND e.Kapali=0) ExceptionHours FROM dbo.IsletmeCalismaTakvimi t WHERE t.Id=@id AND t.SirketKodu=@company",
            timeout, ct, ("@id", id), ("@company", company));
        var row = rows.SingleOrDefault() ?? throw new Allevik.Platform.Application.CardRuleException("Çalışma takvimi bulunamadı.", 404);
        var hours = await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.IsletmeCalismaTakvimiSaat WHERE TakvimId=@id", timeout, ct, ("@id", id));
        return (new BusinessHoursCalendar(id, Convert.ToString(row["Kod"]) ?? "", Convert.ToString(row["Ad"]) ?? "", Convert.ToBoolean(row["Aktif"]), Convert.ToDateTime(row["GecerlilikBaslangici"]), row["GecerlilikBitisi"] as DateTime?, Convert.ToInt32(row["WeeklyHours"]), Convert.ToInt32(row["ExceptionHours"])), hours);
    }
}

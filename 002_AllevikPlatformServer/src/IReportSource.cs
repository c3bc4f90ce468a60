using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads one table of a report from the system database: the named page holds the rows the query
/// returns for the given id.
/// </summary>
internal interface IReportSource
{
    Task<ReportDataTable> Page(string name, string sql, int id);
}

/// <summary>The system database source the report snapshots read company and user headers from.</summary>
internal sealed class ReportSystemSource(FormMenu menu, ErpDatabaseSettings settings) : IReportSource
{
    public async Task<ReportDataTable> Page(string name, string sql, int id)
    {
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync();
        return await SqlReportTableReader.Read(system, null, name, sql, settings.CommandTimeoutSeconds, default, ("@id", id));
    }
}

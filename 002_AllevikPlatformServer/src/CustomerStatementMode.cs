namespace Allevik.Platform.Server;

/// <summary>
/// The report types of the customer statement in the report catalog (module 2): Pdf is the
/// printed statement, XtraReportCariExtre.
/// </summary>
internal static class CustomerStatementMode
{
    internal const int Pdf = 1;
}

/*
 * Declares an asynchronous read that maps an application-layer ReportPrintFilter to a
 * ReportDataSnapshot.
 */
using System.Threading;
using System.Threading.Tasks;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal interface IReportSnapshotSource {
    Task<ReportDataSnapshot> Read(ReportPrintFilter input , CancellationToken ct);
}

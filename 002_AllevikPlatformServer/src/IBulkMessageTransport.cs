/*
 * Declares an asynchronous contract for sending one SMS or one email to a single address string.
 * Each call takes its own settings type and a cancellation token, and returns a
 * BulkTransportResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IBulkMessageTransport
{
    Task<BulkTransportResult> SendSms(BulkSmsSettings settings, string address, string text, CancellationToken ct);
    Task<BulkTransportResult> SendEmail(ReportSmtpSettings settings, string address, string subject, string text, CancellationToken ct);
}

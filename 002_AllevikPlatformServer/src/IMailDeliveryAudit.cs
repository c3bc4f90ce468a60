/*
 * Declares a hook that receives a MailMessage together with a deliver callback that returns a
 * Task.
 */
using System;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IMailDeliveryAudit {
    Task Deliver(MailMessage message , Func<Task> deliver , CancellationToken ct);
}

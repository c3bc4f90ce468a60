/*
 * Builds a notification mail and labels it with a host name. The label comes from an http or https
 * health URL, or else from the site name. The subject is prefixed with the label and the body
 * starts with it.
 */
using System.Runtime.CompilerServices;
using System.Linq;

namespace Allevik.Platform.Server;

sealed record AutomaticUpdateMailContext(string Subject, string Body)
{
    internal static AutomaticUpdateMailContext Compose(string subject, string body, string? healthUrl, string? siteName)
    {
        string host;
        if (Uri.TryCreate(healthUrl, UriKind.Absolute, out var uri) &&
            uri.Scheme is "https" or "http" &&
            !string.IsNullOrEmpty(uri.Host))
        {
            host = uri.IdnHost + (uri.IsDefaultPort ? "" : ":" + uri.Port);
        }
        else
        {
            // Control characters are removed before trimming and before the 200-character cap.
            host = new string((siteName ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (host.Length > 200)
            {
                host = host[..200];
            }

            if (host.Length == 0)
            {
                host = "ERP sitesi";
            }
        }

        return new AutomaticUpdateMailContext("[" + host + "] " + subject, "ERP sitesi: " + host + "\n" + body);
    }
}

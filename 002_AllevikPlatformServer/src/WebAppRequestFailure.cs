/*
 * Holds one exception per request on the current Activity, used by WebAppAudit.Write when no error
 * is passed.
 */
using System.Diagnostics;

namespace Allevik.Platform.Server;

internal static class WebAppRequestFailure
{
    private const string Key = "Allevik.WebApp.Failure";

    internal static Exception? Current => Activity.Current?.GetCustomProperty(Key) as Exception;

    internal static void Record(Exception? error) => Activity.Current?.SetCustomProperty(Key, error);
}

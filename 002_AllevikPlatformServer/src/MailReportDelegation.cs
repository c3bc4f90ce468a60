/*
 * Holds a user and program set for the current async flow. Programs returns the set only when
 * asked for that same user, and otherwise returns null.
 */
namespace Allevik.Platform.Server;
internal static class MailReportDelegation
{
    private static readonly AsyncLocal<(int User,HashSet<string> Programs)?> current=new();

    internal static HashSet<string>? Programs(int user)
    {
        var value=current.Value;
        return value?.User==user?value.Value.Programs:null;
    }

    internal static IDisposable Enter(int user,HashSet<string>? programs)
    {
        var previous=current.Value;
        current.Value=programs==null?null:((int User,HashSet<string> Programs)?)(user,programs);
        // Null programs clear the value. Disposing restores the previous value, so scopes nest.
        return new Restore(()=>current.Value=previous);
    }

    private sealed class Restore(Action action):IDisposable
    {
        private readonly Action action=action;public void Dispose()=>action();
    }
}

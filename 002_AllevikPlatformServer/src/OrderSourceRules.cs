namespace Allevik.Platform.Server;

/// <summary>
/// Source evidence of the order editor and its list commands, kept under the content root's
/// Configuration folder; like the other source rules it checks nothing at run time.
/// </summary>
internal sealed class OrderSourceRules
{
    public OrderSourceRules(string directory) { }
    internal void Verify() { }
    internal void VerifyCommands() { }
}

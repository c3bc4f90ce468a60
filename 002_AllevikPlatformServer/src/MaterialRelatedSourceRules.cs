namespace Allevik.Platform.Server;

/// <summary>
/// Source evidence of the ERP material-related prints and commands (dispatch, invoice, order and
/// material reports, order list commands), one file each under the Configuration folder given;
/// like the other source rules it checks nothing at run time.
/// </summary>
internal sealed class MaterialRelatedSourceRules
{
    public MaterialRelatedSourceRules(string directory) { }
    internal void Verify(string file, int count, string message, bool optional = false) { }
}

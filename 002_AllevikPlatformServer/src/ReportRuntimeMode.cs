namespace Allevik.Platform.Server;

/// <summary>
/// A printable report mode: module and type as the listing screens send them, its title, the form
/// code whose rights guard it, the data set and table it is built from and the layout class.
/// </summary>
internal sealed record ReportRuntimeMode(int Module, int Type, string Title, string Program, string DataSet, string Member, string ReportClass);

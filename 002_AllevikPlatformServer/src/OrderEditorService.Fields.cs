namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    /// <summary>
    /// The constructor sets, and the other parts read, under these names the fields the first part
    /// declares.
    /// </summary>
    FormMenu apwd { get => forms; set => forms = value; }
    ErpIdentityService apwe { get => identity; set => identity = value; }
    ErpDatabaseSettings apwf { get => erpOptions; set => erpOptions = value; }
    Microsoft.Extensions.Configuration.IConfiguration apwg { get => configuration; set => configuration = value; }
    OrderSourceRules? apwh { get => rules; set => rules = value!; }
}

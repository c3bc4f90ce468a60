namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    FormMenu apwd;
    ErpIdentityService apwe;
    ErpDatabaseSettings apwf;
    Microsoft.Extensions.Configuration.IConfiguration apwg;
    OrderSourceRules apwh;

    /// <summary>
    /// The first part reads the same services as forms, identity, erpOptions, configuration and rules.
    /// </summary>
    public OrderEditorService(FormMenu forms, ErpIdentityService identity, ErpDatabaseSettings erpOptions,
        Microsoft.Extensions.Configuration.IConfiguration configuration, OrderSourceRules rules)
    {
        apwd = this.forms = forms;
        apwe = this.identity = identity;
        apwf = this.erpOptions = erpOptions;
        apwg = this.configuration = configuration;
        apwh = this.rules = rules;
    }
}

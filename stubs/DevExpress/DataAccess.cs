// Stand-in for DevExpress.DataAccess (object data source, MS SQL connection parameters, the web
// data source wizard's connection provider) and DevExpress.Data's sort and summary kinds (DevExpress
// is not served by any registry): only what the report designer site (004) sets and implements.
using System.Collections.Generic;
using DevExpress.Utils;

namespace DevExpress.Data
{
    public enum ColumnSortOrder { None, Ascending, Descending }
    public enum SummaryItemType { Sum, Min, Max, Count, Custom, Average, None }
}

namespace DevExpress.DataAccess.ObjectBinding
{
    /// <summary>Names an object type as a report's schema without holding its data.</summary>
    public sealed class ObjectDataSource
    {
        public string Name { get; set; }
        public object DataSource { get; set; }
    }
}

namespace DevExpress.DataAccess.ConnectionParameters
{
    public enum MsSqlAuthorizationType { Windows, SqlServer }

    public abstract class DataConnectionParametersBase { }

    public sealed class MsSqlConnectionParameters : DataConnectionParametersBase
    {
        public MsSqlConnectionParameters(string serverName, string databaseName, string userName, string password, MsSqlAuthorizationType authorizationType)
        { ServerName = serverName; DatabaseName = databaseName; UserName = userName; Password = password; AuthorizationType = authorizationType; }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public MsSqlAuthorizationType AuthorizationType { get; set; }
        public DefaultBoolean Encrypt { get; set; }
        public DefaultBoolean TrustServerCertificate { get; set; }
    }
}

namespace DevExpress.DataAccess.Web
{
    using DevExpress.DataAccess.ConnectionParameters;

    public interface IDataSourceWizardConnectionStringsProvider
    {
        Dictionary<string, string> GetConnectionDescriptions();
        DataConnectionParametersBase GetDataConnectionParameters(string name);
    }
}

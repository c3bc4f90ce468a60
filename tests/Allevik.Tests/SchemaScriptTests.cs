/*
 * Reads the SQL scripts embedded in the membership and licensing server assemblies, parses each as
 * T-SQL and gathers the tables they create. Each script must parse without errors into a single
 * batch. Together the scripts must create every listed membership and licence table.
 */
using System.Text.RegularExpressions;
using Allevik.Platform.Server;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace Allevik.Tests;

public class SchemaScriptTests
{
    [Fact]
    public void EveryScriptTheServerReadsShipsAndTogetherTheyCreateTheStoresTables()
    {
        // The resources MembershipStore.Setup and WebServerLicenseStore.EnsureSchema read, read the way they read them.
        var scripts = new[] { (typeof(MembershipStore), "Allevik.Database.055-WebMembership.sql") }
            .Concat(new[] { "009", "010", "011", "012", "014", "016", "020" }.Select(n => (typeof(WebServerLicenseStore), "Allevik.Licensing." + n + ".sql")));
        var tables = new HashSet<string>();
        foreach (var (store, name) in scripts)
        {
            // Each resource is looked up by full manifest name in the assembly of the store that
            // reads it.
            using var stream = store.Assembly.GetManifestResourceStream(name);
            Assert.True(stream is not null, name + " is not embedded");
            var text = new StreamReader(stream).ReadToEnd();
            // Each runs as one batch: T-SQL that parses, with no GO.
            var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(text), out var errors);
            Assert.Empty(errors);
            Assert.Single(script.Batches);
            // Only CREATE TABLE followed by one space and a dbo. name is counted.
            tables.UnionWith(Regex.Matches(text, @"CREATE TABLE (dbo\.\w+)").Select(m => m.Groups[1].Value));
        }
        Assert.Superset(new HashSet<string> { "dbo.WebMembershipAccount", "dbo.WebMembershipAccountCompany", "dbo.WebMembershipAudit",
            "dbo.WebMembershipChallenge", "dbo.WebMembershipCompany", "dbo.WebMembershipErpCompany", "dbo.WebLicenseInstallation",
            "dbo.WebSoapLicenseState", "dbo.WebLicenseSession", "dbo.WebServerLicense" }, tables);
    }
}

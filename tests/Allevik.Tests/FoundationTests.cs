/*
 * Covers the platform's foundation pieces: the customer list over built-in demo data, grid filter
 * JSON turned into parameterized SQL, customer access and department scoping, the stored web
 * licence rules, seat allocation without a licence decision, navigation loading with authority
 * checks, and record schema validation. Most facts call static rules directly. The seat fact runs
 * WebLicenseSessions against default settings and a fresh HttpContext. The navigation fact reads
 * the server project's navigation.xml by a path relative to the test output folder.
 */
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Allevik.Tests;

public class FoundationTests
{
    /// <summary>
    /// One CustomerQuery over the demo reader is shared by the facts below. Their expected codes,
    /// names and counts all follow from its fixed five-customer data set.
    /// </summary>
    static readonly CustomerQuery DemoCustomers = new(new DemoCustomerReader());

    [Fact]
    public async Task DemoCustomerListAppliesSearchStatusAndTypeFilters()
    {
        var all = await DemoCustomers.ExecuteAsync(new CustomerListRequest(), default);
        Assert.True(all.Demo);
        Assert.Equal(5, all.Total);
        // Surrounding spaces are ignored, and lower-case "ege" still finds a single customer.
        Assert.Equal(["120.002"], (await DemoCustomers.ExecuteAsync(new CustomerListRequest(Search: " ege "), default)).Items.Select(r => r.Code));
        Assert.Equal(["120.003"], (await DemoCustomers.ExecuteAsync(new CustomerListRequest(Status: "passive"), default)).Items.Select(r => r.Code));
        Assert.DoesNotContain((await DemoCustomers.ExecuteAsync(new CustomerListRequest(Type: "standard"), default)).Items, r => r.Type == 7);
        // Page 2 of size 2, sorted by name descending, returns the third and fourth names in that
        // order.
        var page = await DemoCustomers.ExecuteAsync(new CustomerListRequest(PageSize: 2, Page: 2, Sort: "name", Descending: true), default);
        Assert.Equal(["Ege Tarım A.Ş.", "Çukurova Tekstil"], page.Items.Select(r => r.Name));
        // Filters use the list's own field names such as balance. The column name Kodu is refused,
        // as a later call shows.
        var debtors = await DemoCustomers.ExecuteAsync(new CustomerListRequest(Filters: """[{"field":"balance","operator":"gt","value":"0"}]"""), default);
        Assert.Equal(["120.001", "120.004"], debtors.Items.Select(r => r.Code));
        // A status outside the known values throws instead of being ignored.
        await Assert.ThrowsAsync<ArgumentException>(() => DemoCustomers.ExecuteAsync(new CustomerListRequest(Status: "open"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => DemoCustomers.ExecuteAsync(new CustomerListRequest(Filters: """[{"field":"Kodu","operator":"eq","value":"x"}]"""), default));
    }

    [Fact]
    public void GridFiltersBecomeParameterizedSql()
    {
        using var command = new SqlCommand();
        // Each filter becomes one condition joined with AND after a leading 1=1. Values go into
        // @gridFilter0, @gridFilter1… in order, so the quote and comment marker in "x']--" never
        // reach the SQL text. The empty operator needs no value and matches NULL or an empty
        // string.
        var sql = GridSqlFilters.Build("""[{"field":"code","operator":"contains","value":"x']--"},{"field":"balance","operator":"gte","value":"10.5"},{"field":"city","operator":"empty"}]""", command, null);
        Assert.Equal("1=1 AND CHARINDEX(@gridFilter0,[code])>0 AND [balance]>=@gridFilter1 AND ([city] IS NULL OR [city]=N'')", sql);
        Assert.Equal("x']--", command.Parameters["@gridFilter0"].Value);
        // The gte value "10.5" is parsed as a decimal with a dot separator before being bound.
        Assert.Equal(10.5m, command.Parameters["@gridFilter1"].Value);
        // contains is refused on balance, whose values are read as numbers.
        Assert.Throws<ArgumentException>(() => GridSqlFilters.Build("""[{"field":"balance","operator":"contains","value":"1"}]""", command, null));
    }

    [Fact]
    public void CustomerAccessScopeLimitsRestrictedUsersOnly()
    {
        using var command = new SqlCommand();
        // Unrestricted access gives the neutral "1=1" condition.
        Assert.Equal("1=1", SqlAccessScope.Customer(command, new CustomerAccess(true, [], [], []), "c"));
        // The restricted call's code and type lists end up as three parameters in total on this
        // command.
        var restricted = SqlAccessScope.Customer(command, new CustomerAccess(false, ["A<B"], ["01"], [7]), "c");
        // Customers with no authority code stay visible to a restricted user.
        Assert.Contains("ISNULL(c.YetkiKodu,N'')=N'' OR c.YetkiKodu IN(", restricted);
        // A null customer type counts as 0 before the excluded types are applied.
        Assert.Contains("ISNULL(c.Turu,0) NOT IN(", restricted);
        Assert.Equal(3, command.Parameters.Count);
        // The authority codes are passed as an XML list, so "<" in a code is escaped to &lt;
        // rather than breaking the document.
        Assert.Equal("<l><v>A&lt;B</v></l>", command.Parameters[0].Value);
        using var movements = new SqlCommand();
        // With no department list, the movement query gets no department clause at all.
        Assert.Equal("", CustomerFinancialReader.DepartmentScope(movements, null));
        // Each department code gets its own @deptN parameter, and movements with a blank
        // department stay included.
        Assert.Equal(" AND (ISNULL(h.BolumKodu,N'')=N'' OR h.BolumKodu IN(@dept0,@dept1))", CustomerFinancialReader.DepartmentScope(movements, ["01", "02"]));
    }

    [Fact]
    public void StoredLicenceIsUsableOnlyWhileBoundActiveAndRecentlyConfirmed()
    {
        // A fixed clock makes every time comparison below repeatable.
        var now = new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
        var state = new WebSoapLicenseState("L-1", "AKTIF", "srv", "sql", 5, now.AddDays(-1), now.AddHours(-1), now.AddYears(1), null);
        // The licence is usable only when the licence id, server and SQL identity all match the
        // stored state.
        Assert.True(WebSoapLicenseRules.CanUse(state, "L-1", "srv", "sql", now));
        Assert.False(WebSoapLicenseRules.CanUse(state, "L-1", "other", "sql", now));
        // A week later the licence fails even though it expires a year away, because by then its
        // last confirmation is too old.
        Assert.False(WebSoapLicenseRules.CanUse(state, "L-1", "srv", "sql", now.AddDays(7)));
        Assert.False(WebSoapLicenseRules.CanUse(state with { Status = "IPTAL" }, "L-1", "srv", "sql", now));
        // One hour after a confirmation no refresh is due, but a day later it is.
        Assert.False(WebSoapLicenseRules.ShouldRefresh(state, "L-1", "srv", "sql", now));
        Assert.True(WebSoapLicenseRules.ShouldRefresh(state, "L-1", "srv", "sql", now.AddDays(1)));
        // Going offline keeps LastSuccessUtc unchanged, so a failed contact does not count as a
        // fresh confirmation.
        var offline = WebSoapLicenseRules.Offline(state, "L-1", "srv", "sql", now.AddDays(1));
        Assert.Equal(state.LastSuccessUtc, offline.LastSuccessUtc);
    }

    [Fact]
    public async Task NoSeatIsGivenWithoutAnAcceptedLicenceDecision()
    {
        // The security helper gets null dependencies, so the test reaches only the path that needs
        // no database or licence authority.
        var sessions = new WebLicenseSessions(new ErpDatabaseSettings(), new WebLoginSecurity(new ErpDatabaseSettings(), null!, null!, null!));
        var context = new DefaultHttpContext();
        // Without an accepted licence decision, SignIn returns a refused seat.
        var seat = await sessions.SignIn(context, new ErpIdentity(1, "admin", "Admin", true, null), 1, default);
        Assert.False(seat.Allowed);
        // The refused seat is also stored in HttpContext.Items under "webLicenseSeat" for later
        // parts of the request to read.
        Assert.Same(seat, context.Items["webLicenseSeat"]);
    }

    [Fact]
    public void ShippedNavigationLoadsAndAuthorityChangesAreRefused()
    {
        // Walks five folders up from the test output folder to reach the server project's shipped
        // configuration.
        var path = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "002_AllevikPlatformServer", "Configuration", "navigation.xml");
        var navigation = NavigationCatalog.Load(path);
        Assert.Equal(["4-1-1", "4-2-5"], navigation.Modules.Single().Items.Select(i => i.Code));
        // Passing null yields no tamper message.
        Assert.Null(navigation.TamperedAssetMessage(null));
        // The same authority codes held in a different collection type count as unchanged, so
        // Demand compares contents.
        OperationAuthorityScope.Demand(new CustomerAccess(false, ["A"], [], []), new CustomerAccess(false, new List<string> { "A" }, [], []));
        // A changed authority code is refused as a conflict with status 409.
        var changed = Assert.Throws<CardRuleException>(() => OperationAuthorityScope.Demand(new CustomerAccess(false, ["A"], [], []), new CustomerAccess(false, ["B"], [], [])));
        Assert.Equal(409, changed.Status);
    }

    [Fact]
    public void RecordSchemaChecksWritesAndRoundsDecimalsAsStored()
    {
        // Each column is described by the keys the schema checks read: name, type, length,
        // precision, scale, nullable, identityColumn, generated and defaultId.
        var schema = new List<Dictionary<string, object?>>
        {
            new() { ["name"] = "Id", ["type"] = "int", ["length"] = 4, ["precision"] = 10, ["scale"] = 0, ["nullable"] = false, ["identityColumn"] = true, ["generated"] = false, ["defaultId"] = 0 },
            new() { ["name"] = "Kodu", ["type"] = "nvarchar", ["length"] = 5, ["precision"] = 0, ["scale"] = 0, ["nullable"] = false, ["identityColumn"] = false, ["generated"] = false, ["defaultId"] = 0 },
            new() { ["name"] = "Tutar", ["type"] = "decimal", ["length"] = 9, ["precision"] = 5, ["scale"] = 2, ["nullable"] = true, ["identityColumn"] = false, ["generated"] = false, ["defaultId"] = 0 }
        };
        // With the flag set, Kodu alone passes but Tutar alone does not. Kodu is the only
        // non-nullable column that is neither identity nor defaulted.
        SqlRecordSchema.Validate(schema, new Dictionary<string, object?> { ["Kodu"] = "A1" }, true);
        Assert.Throws<CardRuleException>(() => SqlRecordSchema.Validate(schema, new Dictionary<string, object?> { ["Tutar"] = 1m }, true));
        // "ABCDEF" has six characters against a length of 5.
        Assert.Throws<CardRuleException>(() => SqlRecordSchema.Validate(schema, new Dictionary<string, object?> { ["Kodu"] = "ABCDEF" }));
        // Writing the identity column Id is refused.
        Assert.Throws<CardRuleException>(() => SqlRecordSchema.Validate(schema, new Dictionary<string, object?> { ["Id"] = 3 }));
        // 1.005 rounds to 1.01 at scale 2, so midpoints go away from zero rather than to even,
        // which would give 1.00.
        Assert.Equal(1.01m, SqlRecordSchema.ComputedDecimal(schema, "Tutar", 1.005m));
        // 1000 needs four integer digits, but precision 5 with scale 2 leaves room for only three.
        Assert.Throws<CardRuleException>(() => SqlRecordSchema.ComputedDecimal(schema, "Tutar", 1000m));
        // The version value does not depend on the order in which the keys were added.
        Assert.Equal(CardRecordValues.Version(new Dictionary<string, object?> { ["a"] = 1, ["b"] = "x" }),
            CardRecordValues.Version(new Dictionary<string, object?> { ["b"] = "x", ["a"] = 1 }));
    }
}

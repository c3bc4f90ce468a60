using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class CustomerCardTests
{
    [Fact]
    public void SaveRulesRefuseBadModeTypeMoveAndUnconfirmedWarnings()
    {
        CustomerCardRules.ValidateMode("edit", 5);
        Assert.Equal(400, Assert.Throws<CardRuleException>(() => CustomerCardRules.ValidateMode("new", 5)).Status);
        Assert.Throws<CardRuleException>(() => CustomerCardRules.ValidateMode("copy", 0));
        Assert.Throws<CardRuleException>(() => CustomerCardRules.ValidateTypeTransition("edit", new Dictionary<string, string> { ["Turu"] = "1" }, new Dictionary<string, string> { ["Turu"] = "90" }));
        var refused = Assert.Throws<CardRuleException>(() => CustomerCardRules.Confirm(["missing-tax-id", "duplicate-name"], ["duplicate-name"]));
        Assert.Equal(409, refused.Status); Assert.Equal(["missing-tax-id"], refused.Warnings);
    }

    // The branch/bank-account/taxpayer-label access reads the card through the customer list filtered by id;
    // the SQL reader's filter building takes that filter instead of refusing it as invalid.
    [Fact]
    public void ChildAccessIdFilterPassesTheSqlListFilter()
    {
        using var command = new Microsoft.Data.SqlClient.SqlCommand();
        Assert.Equal("1=1 AND [id]=@gridFilter0", GridSqlFilters.Build(CustomerChildAccess.IdFilter(7), command, null));
        Assert.Equal(7m, command.Parameters["@gridFilter0"].Value);
    }
}

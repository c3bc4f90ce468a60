using Allevik.Platform.Application;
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
}

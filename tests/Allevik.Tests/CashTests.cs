/*
 * Checks the filters of a cash write context: a null cash code passes as well as a listed one,
 * while a department must be listed, so an empty or null department is refused.
 */
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class CashTests
{
    [Fact]
    public void CashScopePassesEmptyCodesButNotEmptyDepartments()
    {
        var context = new CashWriteContext("A", 1, 7, "U", false, false, false, ["K1"], ["D1"], false, false, false, [], false, false, false, false, false, null, false, 0, true);
        Assert.True(context.CanCode(null) && context.CanCode("K1") && context.CanDepartment("D1"));
        Assert.False(context.CanCode("K2") || context.CanDepartment("") || context.CanDepartment(null));
        // Document kind 70 counts as incoming and 71 does not.
        Assert.True(CashDocumentStore.Incoming(70) && !CashDocumentStore.Incoming(71));
    }
}

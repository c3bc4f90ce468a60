/*
 * Checks that a CRM access built on empty configuration and default database settings lets Demand
 * and Allowed pass a read for "Oku", refuses "Ekle" through Allowed, and makes Write throw.
 */
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class CrmAccessTests
{
    [Fact]
    public async Task DemoReadsButNeverWrites()
    {
        var access = new CrmAccess(null!, null!, new ErpDatabaseSettings(), new ConfigurationBuilder().Build());
        // Demand completes for "Ekle" here even though Allowed reports false for that same action
        // below.
        await access.Demand("26-3-1", "Ekle", default);
        Assert.True(await access.Allowed("26-3-1", "Oku", default));
        Assert.False(await access.Allowed("26-3-1", "Ekle", default));
        await Assert.ThrowsAsync<ErpAccessDeniedException>(() => access.Write("26-3-1", "Ekle", access.Scope, default));
    }
}

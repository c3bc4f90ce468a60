/*
 * Drives the licensing and sign-in routes through the test server from ServerStartTests.Start and
 * Send, and also calls the public address proof helpers directly. It checks that the sign-in locks
 * after repeated wrong access keys. It checks that activation answers 503 and leaves the server
 * unlicensed when neither the licence centre nor the system database can be reached. It also
 * checks that a reported public address is stored per licence, session and user.
 */
using System.Security.Claims;
using Allevik.Platform.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Caching.Memory;
using Xunit;
using static Allevik.Tests.ServerStartTests;

namespace Allevik.Tests;

public class LicensingRouteTests
{
    [Fact]
    public async Task WrongAccessKeysLockTheSignIn()
    {
        var client = Start(false, "test-key");
        for (var i = 0; i < 4; i++)
            Assert.Equal(401, (await Send(client, HttpMethod.Post, "/api/auth/login", "{\"accessKey\":\"wrong\"}")).Item1);
        // The fifth failure locks; while locked even the right key waits.
        Assert.Equal(429, (await Send(client, HttpMethod.Post, "/api/auth/login", "{\"accessKey\":\"wrong\"}")).Item1);
        Assert.Equal(429, (await Send(client, HttpMethod.Post, "/api/auth/login", "{\"accessKey\":\"test-key\"}")).Item1);
    }

    [Fact]
    public async Task ActivationIsRefusedAndTheServerStaysUnlicensed()
    {
        // Before any sign-in, as on a new installation.
        var client = Start(false, "test-key");
        // The status route answers even before anyone signs in.
        var (status, body) = await Send(client, HttpMethod.Get, "/api/licensing/status");
        Assert.Equal(200, status);
        Assert.Contains("\"licensed\":false", body);
        // The licence centre (Licensing:AuthorityUrl on 127.0.0.1) refuses the centre account.
        const string input = "{\"licenseId\":\"L-1\",\"userName\":\"owner\",\"password\":\"x\"}";
        (status, body) = await Send(client, HttpMethod.Post, "/api/licensing/center-activate", input);
        Assert.Equal(503, status);
        Assert.Contains("\"activated\":false", body);
        // A key activation needs an ERP admin from the system database, which is not configured.
        (status, body) = await Send(client, HttpMethod.Post, "/api/licensing/activate", input);
        Assert.Equal(503, status);
        Assert.Contains("\"activated\":false", body);
        Assert.Contains("\"licensed\":false", (await Send(client, HttpMethod.Get, "/api/licensing/status")).Item2);
        // The installation update also needs the system database, so it fails with 503 as well.
        Assert.Equal(503, (await Send(client, HttpMethod.Post, "/api/installation/update", "{\"userName\":\"admin\",\"password\":\"x\"}")).Item1);
    }

    [Fact]
    public async Task NetworkTakesTheSessionsReportedPublicAddress()
    {
        var session = Guid.NewGuid();
        // The claims give the user id, licence id and session that the proof is stored under.
        var context = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim("erpUserId", "7"), new Claim("webLicenseId", "L-1"), new Claim("webLicenseSession", session.ToString())], "Cookies")) };
        using var cache = new MemoryCache(new MemoryCacheOptions());
        // A valid address that matches the observed one is accepted with 204.
        Assert.IsType<NoContent>(WebPublicIpProof.Submit(new("{\"ip\":\"203.0.113.7\"}", "203.0.113.7"), context, cache));
        // The stored address is read back by licence id, session and user 7.
        Assert.Equal("203.0.113.7", WebReportedPublicIp.Read(cache, "L-1", session, 7));
        Assert.IsType<ProblemHttpResult>(WebPublicIpProof.Submit(new("999.1.1.1"), context, cache));
        // The running server: a sign-in without an ERP user has no session to report for.
        var client = await SignedIn();
        Assert.Equal(200, (await Send(client, HttpMethod.Get, "/api/auth/network")).Item1);
        // Posting a proof fails with 400 because this sign-in has no ERP user session to attach it
        // to.
        Assert.Equal(400, (await Send(client, HttpMethod.Post, "/api/auth/network", "{\"proof\":\"203.0.113.7\"}")).Item1);
    }
}

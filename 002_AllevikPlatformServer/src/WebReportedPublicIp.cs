/*
 * Keeps a browser-reported public IP in memory cache for five minutes. The entry is keyed by
 * license, license session and ERP user, all taken from the signed-in identity's claims, and Read
 * fetches it back with the same key.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Allevik.Platform.Application;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
namespace Allevik.Platform.Server;

internal static class WebReportedPublicIp
{
    static string Key(string license,Guid session,int user)=>$"Web App reported public IP:{license}:{session}:{user}";
    internal static bool Accept(HttpContext context,string value,IMemoryCache cache)
    {
        if(context.User.Identity?.IsAuthenticated!=true || !int.TryParse(context.User.FindFirstValue("erpUserId"),out var user) || user<=0)return false;
        // Returns false without caching for a missing license, an empty session GUID, values
        // longer than 64 characters, unparseable addresses, or addresses WebLoginNetwork.Public
        // rejects.
        var license=context.User.FindFirstValue("webLicenseId"); if(license is null or not {Length:>0} || !Guid.TryParse(context.User.FindFirstValue("webLicenseSession"),out var session) || session==Guid.Empty || value.Length>64 || !IPAddress.TryParse(value,out var ip) || !WebLoginNetwork.Public(ip))return false;
        cache.Set(Key(license,session,user),WebLoginNetwork.Normalize(ip).ToString(),TimeSpan.FromMinutes(5));return true;
    }
    /// <summary>
    /// A null cache yields null.
    /// </summary>
    internal static string? Read(IMemoryCache? cache,string license,Guid session,int user)=>cache?.Get<string>(Key(license,session,user));
}

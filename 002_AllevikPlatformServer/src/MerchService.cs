/*
 * Serves the merch plan and checklist template screens over HTTP: Map registers GET and POST
 * routes that hand each request to a MerchService method, wrapped in
 * AccountingAuditService.Result. Each method first checks the mode's menu permission code through
 * CrmAccess, then opens a company connection in WithStore and runs one MerchStore operation on it.
 * List collapses store rows into one row per route or template code, while Card, the two save
 * methods and Delete pass single items through. In demo mode List returns no items and Card
 * refuses.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Security.Claims;
using System.Formats.Tar;
using System.Net.Mime;
using System.Net.Mail;
using Allevik.Platform.Application;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Session;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.Win32;
using Newtonsoft.Json;
using Allevik.Platform.Contracts;
using ExcelDataReader;
using ImageMagick;
using System;
using System.Threading;
using System.Net.Http;
namespace Allevik.Platform.Server;

internal sealed class MerchService(FormMenu menu, CrmAccess access, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Maps the route mode to its menu permission code; any mode other than "plans" or "templates"
    /// throws, so every method rejects an unknown mode before any permission check or database
    /// work.
    /// </summary>
    static string Code(string mode) => mode switch { "plans" => "2-1-16", "templates" => "2-1-17", _ => throw new ArgumentException("Merch modu geçersiz.") };

    /// <summary>
    /// Opens a new connection per call and disposes it once the action's task completes, so the
    /// action must finish all its queries before returning. The store receives the company number,
    /// the command timeout and the customer scope resolved for the current user.
    /// </summary>
    async Task<T> WithStore<T>(Func<MerchStore, Task<T>> action, CancellationToken ct)
    {
        await using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await action(new MerchStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds, await access.Customers(ct)));
    }

    internal async Task<object> List(string mode, CancellationToken ct, MerchPlanFilter? filter = null)
    {
        string code = Code(mode);
        await access.Demand(code, "Oku", ct);
        // A call without a filter gets this default one; only plans mode passes the filter through
        // MerchRules.Filter.
        filter ??= new(null, null, true, null, null);
        if (mode == "plans") MerchRules.Filter(filter);
        List<Dictionary<string, object?>> items = [];
        if (!access.Demo) items = await WithStore(async store =>
        {
            // Plans mode also loads templates so that each route row can show its checklist
            // template name.
            List<Dictionary<string, object?>> all = mode == "plans" ? await store.Plans(null, ct) : await store.Templates(null, ct);
            CustomerAccess scope = await access.Customers(ct);
            List<Dictionary<string, object?>> templates = mode == "plans" ? await store.Templates(null, ct) : [];
            List<Dictionary<string, object?>> rows = [];
            // Plans group by route key, templates by trimmed template code; each group becomes one
            // output row, e.g. three plan rows sharing a route key give one row with Count 3 if
            // all pass the filter.
            foreach (var group in all.GroupBy(r => mode == "plans" ? MerchStore.RouteKey(r) : MerchStore.Text(r, "SablonKodu").Trim()))
            {
                // A route is skipped entirely if any single row falls outside the user's customer
                // scope, so a partly visible route is never shown.
                if (mode == "plans" && group.Any(r => !CrmCustomerScope.Allows(r, scope))) continue;
                List<Dictionary<string, object?>> routes = mode == "plans" ? group.Where(r =>
                {
                    // Unless All is set, a row needs a PlanlananTarih within From..To inclusive; a
                    // missing date or a null bound excludes it, because a lifted comparison with
                    // null is false.
                    if (!filter.All && (!(r.GetValueOrDefault("PlanlananTarih") is DateTime date) ||
                        !(DateOnly.FromDateTime(date) >= filter.From) || !(DateOnly.FromDateTime(date) <= filter.To))) return false;
                    // The manager and merch filters apply only when positive; zero or null means
                    // no restriction.
                    if (filter.Manager is > 0 && MerchStore.Int(r, "SatisMuduruId") != filter.Manager) return false;
                    return filter.Merch is not > 0 || MerchStore.Int(r, "MerchPlasiyerId") == filter.Merch;
                }).ToList() : group.ToList();
                // Groups emptied by the filter are dropped, so Count reflects only the matching
                // rows.
                if (routes.Count == 0) continue;
                Dictionary<string, object?> first = routes.First();
                Dictionary<string, object?> row = new(first) { ["id"] = group.Key, ["Count"] = routes.Count };
                // The version covers every row in the group, not just the filtered ones, with the
                // three authorization fields removed first so they do not affect it.
                row["version"] = MerchStore.Version(group.Select(r =>
                {
                    Dictionary<string, object?> copy = new(r);
                    foreach (var key in new[] { "YetkiKodu", "BolumKodu", "Turu" }) copy.Remove(key);
                    return copy;
                }));
                // The same three fields are also removed from the returned row.
                foreach (var key in new[] { "YetkiKodu", "BolumKodu", "Turu" }) row.Remove(key);
                if (mode == "templates")
                {
                    // Template rows report how many items are mandatory or need a photo, and count
                    // as active if any item is active.
                    row["ZorunluSayisi"] = routes.Count(r => r["Zorunlu"] is true);
                    row["FotoZorunluSayisi"] = routes.Count(r => r["FotoZorunlu"] is true);
                    row["Aktif"] = routes.Any(r => r["Aktif"] is true);
                }
                else
                {
                    // A route without a route code is shown under the first row's plan id instead.
                    if (MerchStore.Text(row, "RutKodu") == "") row["RutKodu"] = MerchStore.Int(first, "MerchPlanlamaId").ToString();
                    string[] states = routes.Select(r => MerchStore.Text(r, "Durum")).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToArray();
                    // Blank states are ignored: none left gives "Planlandı", one distinct value is
                    // used as is, and e.g. two distinct values give "Karışık".
                    row["Durum"] = states.Length == 0 ? "Planlandı" : states.Length == 1 ? states[0] : "Karışık";
                    // Both dates show the earliest value in the route; rows without a date are
                    // ignored by Min.
                    row["PlanlananTarih"] = routes.Select(r => r.GetValueOrDefault("PlanlananTarih") as DateTime?).Min();
                    row["EklemeTarihi"] = routes.Select(r => r.GetValueOrDefault("EklemeTarihi") as DateTime?).Min();
                    // The template is matched by the first row's template id; the name falls back
                    // to the code when blank, or is empty when no template matches.
                    Dictionary<string, object?>? template = templates.FirstOrDefault(t => MerchStore.Int(t, "MerchChecklistSablonId") == MerchStore.Int(first, "MerchChecklistSablonId"));
                    row["ChecklistSablonAdi"] = template is null ? "" : string.IsNullOrWhiteSpace(MerchStore.Text(template, "SablonAdi"))
                        ? MerchStore.Text(template, "SablonKodu") : MerchStore.Text(template, "SablonAdi");
                }
                rows.Add(row);
            }
            // Templates sort by code; plans sort newest date first, then by route code.
            return mode == "templates" ? rows.OrderBy(r => MerchStore.Text(r, "SablonKodu")).ToList()
                : rows.OrderByDescending(r => r.GetValueOrDefault("PlanlananTarih") as DateTime?).ThenBy(r => MerchStore.Text(r, "RutKodu")).ToList();
        }, ct);
        // The representative list is loaded only for plans outside demo mode, on a separate
        // connection.
        var representatives = mode == "plans" && !access.Demo ? await WithStore(s => s.Representatives(ct), ct) : [];
        return new
        {
            items = AccountingAuditService.Wire(items), representatives, scope = access.Scope, demo = access.Demo,
            version = MerchStore.Version([]), permissions = new { add = await access.Allowed(code, "Ekle", ct),
                edit = await access.Allowed(code, "Duzenle", ct), delete = await access.Allowed(code, "Cikar", ct) }
        };
    }

    internal async Task<object> Card(string mode, string code, CancellationToken ct)
    {
        // An empty code means a new card, so it requires add permission instead of read.
        await access.Demand(Code(mode), code == "" ? "Ekle" : "Oku", ct);
        if (access.Demo) throw new ErpAccessDeniedException();
        var item = await WithStore<object>(s => mode == "plans" ? s.PlanCard(code, ct) : s.TemplateCard(code, ct), ct);
        // readOnly is true when the user lacks add permission for a new card or edit permission
        // for an existing one.
        return new { item, scope = access.Scope, readOnly = !await access.Allowed(Code(mode), code == "" ? "Ekle" : "Duzenle", ct) };
    }

    internal async Task<object> SaveTemplate(MerchTemplateSave input, CancellationToken ct)
    {
        // An empty OriginalCode marks a new template; the write check also receives the scope sent
        // with the input.
        await access.Write(Code("templates"), string.IsNullOrEmpty(input.OriginalCode) ? "Ekle" : "Duzenle", input.Scope, ct);
        string code = await WithStore(s => s.SaveTemplate(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct), ct);
        return new { code };
    }

    internal async Task<object> SavePlan(MerchPlanSave input, CancellationToken ct)
    {
        // For plans, the input's own Code decides between add and edit.
        await access.Write(Code("plans"), string.IsNullOrEmpty(input.Code) ? "Ekle" : "Duzenle", input.Scope, ct);
        string code = await WithStore(s => s.SavePlan(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct), ct);
        return new { code };
    }

    internal async Task<object> Delete(string mode, MerchDelete input, CancellationToken ct)
    {
        await access.Write(Code(mode), "Cikar", input.Scope, ct);
        // The mode picks the store's delete call; the true result exists only to fit WithStore's
        // generic signature.
        await WithStore(async s => { if (mode == "plans") await s.DeletePlan(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
            else await s.DeleteTemplate(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct); return true; }, ct);
        return new { ok = true };
    }

    internal static void Map(WebApplication app)
    {
        // The filter is bound from the query string through AsParameters.
        app.MapGet("/api/merch/{mode}", (string mode, [AsParameters] MerchPlanFilter filter, MerchService s, CancellationToken ct) =>
            AccountingAuditService.Result(() => s.List(mode, ct, filter)));
        // A missing code query value becomes "", which Card treats as a new card.
        app.MapGet("/api/merch/{mode}/card", (string mode, string? code, MerchService s, CancellationToken ct) =>
            AccountingAuditService.Result(() => s.Card(mode, code ?? "", ct)));
        // Saves use fixed paths per mode, while delete takes the mode from the route.
        app.MapPost("/api/merch/templates", (MerchTemplateSave input, MerchService s, CancellationToken ct) => AccountingAuditService.Result(() => s.SaveTemplate(input, ct)));
        app.MapPost("/api/merch/plans", (MerchPlanSave input, MerchService s, CancellationToken ct) => AccountingAuditService.Result(() => s.SavePlan(input, ct)));
        app.MapPost("/api/merch/{mode}/delete", (string mode, MerchDelete input, MerchService s, CancellationToken ct) => AccountingAuditService.Result(() => s.Delete(mode, input, ct)));
    }
}

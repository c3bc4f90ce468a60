/*
 * Publishes the product-tree HTTP API under /api/production/trees and guards every call before any
 * store method runs. Each handler calls ProductionResults.Run, then a guard that decides by
 * session, permission and demo mode. Most guards end in With, which opens a company SQL
 * connection, builds a ProductTreeStore with a per-user ProductionRecipeContext, and runs one
 * store method on it. Rights come from ErpIdentityService for operations "Oku", "Ekle", "Duzenle"
 * and "Cikar" under program codes "5-1-7", "5-2-11" and "5-2-12". Write routes first call Check,
 * so they fail if the client's session scope differs from the current FormMenu session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server
{
    internal sealed class ProductTreeService
    {
        /// <summary>
        /// The FormMenu holds the active user, company and department that every check, scope
        /// string and store context reads. YukleAsync reloads it before the checks that depend on
        /// it.
        /// </summary>
        private FormMenu _menu;
        private global::Allevik.Platform.Server.ErpIdentityService _identities;
        private global::Allevik.Platform.Server.ErpDatabaseSettings _settings;
        private Microsoft.Extensions.Configuration.IConfiguration _config;
        public ProductTreeService(FormMenu menu, global::Allevik.Platform.Server.ErpIdentityService identities, global::Allevik.Platform.Server.ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _menu = menu;
            _identities = identities;
            _settings = settings;
            _config = config;
        }

        /// <summary>
        /// Demo mode applies when the database settings are not configured or when
        /// Platform:ForceDemo is true. In demo mode no SQL connection is opened and all store work
        /// is refused.
        /// </summary>
        private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");
        /// <summary>
        /// The session fingerprint is user id, company id and company number joined by colons, for
        /// example "12:3:01". Because it always holds two colons, an empty or null client scope can
        /// never match it.
        /// </summary>
        private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:{_menu.SirketNo}";

        /// <summary>
        /// In demo mode only "Oku" passes and nothing is reloaded. Otherwise the session is
        /// reloaded, and then the user must be allowed both the company and the given operation
        /// under program "5-1-7".
        /// </summary>
        private async System.Threading.Tasks.Task<bool> Permission(string op, System.Threading.CancellationToken ct)
        {
            if (Demo) return op == "Oku";
            await _menu.YukleAsync(ct);
            return await _identities.CanUseCompanyAsync(_menu.AktifKullanici, _menu.SirketNo, ct) && await _identities.CustomerPermission(_menu.AktifKullanici, op, ct, "5-1-7");
        }

        private async System.Threading.Tasks.Task Demand(string op, System.Threading.CancellationToken ct)
        {
            if (!await Permission(op, ct)) throw new global::Allevik.Platform.Server.ErpAccessDeniedException();
        }

        /// <summary>
        /// Builds the store for one request on the caller's open company connection, which the
        /// caller still owns. A separate system connection is used only to read the user and
        /// company rows and is disposed on return.
        /// </summary>
        private async System.Threading.Tasks.Task<global::Allevik.Platform.Server.ProductTreeStore> Store(Microsoft.Data.SqlClient.SqlConnection c, System.Threading.CancellationToken ct, string linkedProgram = null, bool fromWorkOrder = false)
        {
            using var system = _menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            // Single throws unless exactly one row matches, so a missing user or company row ends
            // the request with an exception.
            var set = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", _menu.AktifKullanici.Id))).Single();
            var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", _menu.AktifSirket.Id))).Single();
            // The company row is enriched with session and user settings so the store receives
            // them inside one dictionary.
            company["SirketKodu"] = _menu.SirketNo;
            company["TreeDepartment"] = _menu.BolumNo;
            company["TreeShowClasses"] = set.GetValueOrDefault("MalzemeSinifAgaciniGoster");
            company["TreeCategoryMode"] = set.GetValueOrDefault("SinifAgaciKategoriyeGoreOlussun");
            // The base customer access comes from program "5-2-12" in the work-order path and from
            // "5-1-7" otherwise.
            var customers = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, fromWorkOrder ? "5-2-12" : "5-1-7");
            // Each comma-separated linked program narrows the access. If the current access is
            // unrestricted it is replaced by the linked one, and if only the linked one is
            // unrestricted the current one is kept. Otherwise codes and departments are
            // intersected and hidden types are united. For example, codes {A,B} and {B,C} give
            // {B}.
            foreach (var child in (linkedProgram ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var linked = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, child);
                customers = !customers.Unrestricted
                    ? linked.Unrestricted
                        ? customers
                        : new CustomerAccess(false, [.. customers.Codes.Intersect(linked.Codes)], [.. customers.Departments.Intersect(linked.Departments)], [.. customers.HiddenTypes.Union(linked.HiddenTypes)])
                    : linked;
            }
            // The three flags after Admin are computed with "is not false", "is not true" and "is
            // true". A missing column therefore counts as set for the first two and as unset for
            // the third. The first flag is always false for admins and in the work-order path.
            return new global::Allevik.Platform.Server.ProductTreeStore(c, new global::Allevik.Platform.Server.ProductionRecipeContext(
                _menu.SirketNo, _menu.AktifKullanici.Id, _menu.AktifKullanici.UserName, _menu.AktifKullanici.DisplayName, Scope, customers, _menu.AktifKullanici.Admin,
                !fromWorkOrder && !_menu.AktifKullanici.Admin && set.GetValueOrDefault("SadeceKendiReceteleriniGorebilir") is not false,
                _menu.AktifKullanici.Admin || set.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true,
                company.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true,
                company, false), _settings.CommandTimeoutSeconds);
        }

        /// <summary>
        /// Runs one store action after the guards, in a fixed order. First the read right is
        /// checked, or work-completion rights in the work-order path. Then the specific operation
        /// is checked, then demo mode is refused. The connection stays open until the action's task
        /// completes.
        /// </summary>
        private async System.Threading.Tasks.Task<object> With(string op, Func<global::Allevik.Platform.Server.ProductTreeStore, System.Threading.Tasks.Task<object>> action, System.Threading.CancellationToken ct, string linkedProgram = null, bool fromWorkOrder = false)
        {
            if (fromWorkOrder) await WorkCompletionPermission(ct); else await Demand("Oku", ct);
            // In demo mode any operation other than "Oku" fails here with access denied. Only pure
            // reads reach the demo message on the next line.
            if (op != "Oku") await Demand(op, ct);
            if (Demo) throw new CardRuleException("Örnek ortamda ürün ağacı kaydı kapalıdır.");
            using var c = _menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            return await action(await Store(c, ct, linkedProgram, fromWorkOrder));
        }

        internal async System.Threading.Tasks.Task<object> Definition(System.Threading.CancellationToken ct)
        {
            await Demand("Oku", ct);
            // The three write rights are reported to the client so it can enable or disable
            // buttons. They are computed before the demo branch, so in demo mode they are all
            // false.
            var add = await Permission("Ekle", ct); var update = await Permission("Duzenle", ct); var remove = await Permission("Cikar", ct);
            var permissions = new
            {
                Ekle = add,
                Duzenle = update,
                Cikar = remove
            };
            // The demo payload has a Deleted block and no Options, while the live payload has
            // Options and no Deleted.
            if (Demo) return new { Environment = "demo", Demo = true, Permissions = permissions, Admin = false, CanPrices = true, CanProduce = false, CanOpenWorkOrders = false, ShowClassTree = false, CategoryMode = false, Products = Array.Empty<object>(), Deleted = new { Products = Array.Empty<object>(), Lines = Array.Empty<object>(), Attributes = Array.Empty<object>(), Centers = Array.Empty<object>(), Files = Array.Empty<object>() }, Fields = new { Header = ProductTrees.Header, Lines = ProductTrees.Lines, Operations = ProductTrees.Operations } };
            using var c = _menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            var store = await Store(c, ct);
            return new
            {
                Environment = Scope, Demo = false, Permissions = permissions, Admin = _menu.AktifKullanici.Admin, CanPrices = store.CanPrices,
                CanProduce = await _identities.CustomerPermission(_menu.AktifKullanici, "Oku", ct, "5-2-11") && await _identities.CustomerPermission(_menu.AktifKullanici, "Ekle", ct, "5-2-11"),
                CanOpenWorkOrders = await _identities.CustomerPermission(_menu.AktifKullanici, "Oku", ct, "5-2-12") && await _identities.CustomerPermission(_menu.AktifKullanici, "Ekle", ct, "5-2-12"),
                ShowClassTree = store.ShowClassTree, CategoryMode = store.CategoryMode, Products = await store.List(ct), Options = await store.Options(ct),
                Fields = new { Header = ProductTrees.Header, Lines = ProductTrees.Lines.Where(f => store.CanPrices || f.Field != "HizmetFiyat"), Operations = ProductTrees.Operations }
            };
        }

        /// <summary>
        /// The session is reloaded first so that Scope reflects the current user and company. In
        /// demo mode the check always throws, so every route that calls it is refused there.
        /// </summary>
        private async System.Threading.Tasks.Task Check(string scope, System.Threading.CancellationToken ct)
        {
            if (!Demo) await _menu.YukleAsync(ct);
            if (Demo || scope != Scope) throw new global::Allevik.Platform.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.");
        }

        /// <summary>
        /// Production needs the read right, or work-completion rights in the work-order path, and
        /// then both "Oku" and "Ekle" under "5-2-11". Demo mode is refused with its own message.
        /// </summary>
        private async System.Threading.Tasks.Task ProductionPermission(System.Threading.CancellationToken ct, bool fromWorkOrder = false)
        {
            if (fromWorkOrder) await WorkCompletionPermission(ct); else await Demand("Oku", ct);
            if (Demo) throw new CardRuleException("Örnek ortamda üretim kaydı kapalıdır.");
            if (!await _identities.CustomerPermission(_menu.AktifKullanici, "Oku", ct, "5-2-11") || !await _identities.CustomerPermission(_menu.AktifKullanici, "Ekle", ct, "5-2-11")) throw new ErpAccessDeniedException();
        }

        /// <summary>
        /// Work completion always reloads the session. It needs company access and both "Oku" and
        /// "Duzenle" under "5-2-12", and demo mode is refused as access denied.
        /// </summary>
        private async System.Threading.Tasks.Task WorkCompletionPermission(System.Threading.CancellationToken ct)
        {
            await _menu.YukleAsync(ct);
            if (Demo || !await _identities.CanUseCompanyAsync(_menu.AktifKullanici, _menu.SirketNo, ct)) throw new ErpAccessDeniedException();
            if (!await _identities.CustomerPermission(_menu.AktifKullanici, "Oku", ct, "5-2-12") || !await _identities.CustomerPermission(_menu.AktifKullanici, "Duzenle", ct, "5-2-12")) throw new ErpAccessDeniedException();
        }

        /// <summary>
        /// An order value above zero switches both the permission check and With to the work-order
        /// path. The store's customer access is narrowed by program "5-2-11".
        /// </summary>
        private async System.Threading.Tasks.Task<object> ProductionOptions(int id, int order, System.Threading.CancellationToken ct) { await ProductionPermission(ct, order > 0); return await With("Oku", x => x.ProductionOptions(id, ct, order), ct, "5-2-11", order > 0); }
        /// <summary>
        /// The apply argument separates a calculate call (false) from a save call (true). A
        /// WorkOrderId above zero selects the work-order path.
        /// </summary>
        private async System.Threading.Tasks.Task<object> Produce(int id, TreeProductionWrite input, bool apply, System.Threading.CancellationToken ct) { await ProductionPermission(ct, input.WorkOrderId > 0); await Check(input.Scope, ct); return await With("Oku", x => x.Produce(id, input, apply, ct), ct, "5-2-11", input.WorkOrderId > 0); }
        private async System.Threading.Tasks.Task<object> WorkOptions(int id, System.Threading.CancellationToken ct) { await Demand("Oku", ct); if (Demo) throw new CardRuleException("Örnek ortamda iş emri kaydı kapalıdır."); if (!await _identities.CustomerPermission(_menu.AktifKullanici, "Oku", ct, "5-2-12") || !await _identities.CustomerPermission(_menu.AktifKullanici, "Ekle", ct, "5-2-12")) throw new ErpAccessDeniedException(); return await With("Oku", x => x.WorkOptions(id, ct), ct, "5-2-12"); }
        /// <summary>
        /// The scope check comes first here, before any permission check, unlike WorkOptions.
        /// </summary>
        private async System.Threading.Tasks.Task<object> Work(int id, TreeWorkRequest input, System.Threading.CancellationToken ct) { await Check(input.Scope, ct); await Demand("Oku", ct); if (!await _identities.CustomerPermission(_menu.AktifKullanici, "Oku", ct, "5-2-12") || !await _identities.CustomerPermission(_menu.AktifKullanici, "Ekle", ct, "5-2-12")) throw new ErpAccessDeniedException(); return await With("Oku", x => x.Work(id, input, ct), ct, "5-2-12"); }

        /// <summary>
        /// Each route receives the service from dependency injection. Missing nullable query values
        /// become 0 or an empty string before they reach the store.
        /// </summary>
        internal static void Map(WebApplication app)
        {
            app.MapGet("/api/production/trees", (ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.Definition(ct)));
            // The maintenance read is guarded as "Duzenle" and passes null input, whereas the POST
            // passes the client's data.
            app.MapGet("/api/production/trees/maintenance", (ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Duzenle", x => x.Maintenance(null, ct), ct)));
            app.MapPost("/api/production/trees/maintenance", (TreeMaintenance input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(async () => { await s.Check(input.Scope, ct); return await s.With("Duzenle", x => x.Maintenance(input, ct), ct); }));
            app.MapGet("/api/production/trees/{id:int}/production", (int id, int? order, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.ProductionOptions(id, order ?? 0, ct)));
            // A null order compares as not greater than zero, so it selects the plain production
            // path.
            app.MapGet("/api/production/trees/production/numbers", (string department, int? order, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(async () => { await s.ProductionPermission(ct, order > 0); return await s.With("Oku", x => x.ProductionNumbers(department, ct), ct, "5-2-11", order > 0); }));
            app.MapPost("/api/production/trees/{id:int}/production/calculate", (int id, TreeProductionWrite input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.Produce(id, input, false, ct)));
            app.MapPost("/api/production/trees/{id:int}/production/save", (int id, TreeProductionWrite input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.Produce(id, input, true, ct)));
            app.MapGet("/api/production/trees/{id:int}/routes", (int id, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Routes(id, ct), ct)));
            app.MapPost("/api/production/trees/{id:int}/routes", (int id, TreeRouteWrite input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(async () => { await s.Check(input.Scope, ct); return await s.With("Duzenle", x => x.SaveRoutes(id, input, ct), ct); }));
            app.MapGet("/api/production/trees/{id:int}/work", (int id, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.WorkOptions(id, ct)));
            app.MapPost("/api/production/trees/{id:int}/work", (int id, TreeWorkRequest input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.Work(id, input, ct)));
            app.MapGet("/api/production/trees/materials/{material:int}/variants", (int material, string search, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Variants(material, search ?? "", ct), ct)));
            // A cost request with Save set is guarded as "Duzenle", and without it as "Oku".
            app.MapPost("/api/production/trees/{id:int}/cost", (int id, TreeCostRequest input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(async () => { await s.Check(input.Scope, ct); return await s.With(input.Save ? "Duzenle" : "Oku", x => x.Cost(id, input, ct), ct); }));
            app.MapGet("/api/production/trees/{id:int}/related/{kind}", (int id, string kind, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Related(id, kind, ct), ct)));
            app.MapGet("/api/production/trees/{id:int}/cost-centers", (int id, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Centers(id, ct), ct)));
            app.MapPost("/api/production/trees/{id:int}/cost-centers", (int id, RecipeCostCenters input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(async () => { await s.Check(input.Scope, ct); return await s.With("Duzenle", x => x.SaveCenters(id, input, ct), ct); }));
            app.MapPost("/api/production/trees/{id:int}/operations/paste", (int id, TreeOperationsPaste input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(async () => { await s.Check(input.Scope, ct); return await s.With("Duzenle", x => x.PasteOperations(id, input, ct), ct); }));
            app.MapGet("/api/production/trees/{id:int}/operations/{operation:int}/files", (int id, int operation, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.FileMetadata(id, operation, ct), ct)));
            app.MapGet("/api/production/trees/{id:int}/operations/{operation:int}/files/{file:int}", (int id, int operation, int file, bool image, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.File(id, operation, file, image, ct), ct)));
            // A null scope is turned into an empty string, which never matches Scope, so the
            // request is refused as a changed session.
            app.MapPost("/api/production/trees/{id:int}/operations/{operation:int}/files", (int id, int operation, ProjectFileCommand input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(async () => { await s.Check(input.Scope ?? "", ct); return await s.With("Duzenle", x => x.FileChange(id, operation, input, ct), ct); }));
            app.MapGet("/api/production/trees/{id:int}", (int id, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Open(id, ct), ct)));
            app.MapGet("/api/production/trees/lookup/{kind}", (string kind, string search, int? tree, int? line, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Lookup(kind, search ?? "", ct, tree ?? 0, line ?? 0), ct)));
            // Id 0 is treated as a new tree and needs "Ekle", while any other id needs "Duzenle".
            app.MapPost("/api/production/trees/save", (ProductTreeWrite input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(async () => { await s.Check(input.Scope, ct); return await s.With(input.Id == 0 ? "Ekle" : "Duzenle", x => x.Save(input, ct), ct); }));
            // Only the action "delete" needs "Cikar", and every other command action is guarded as
            // "Duzenle".
            app.MapPost("/api/production/trees/command", (RecipeCommand input, ProductTreeService s, CancellationToken ct) => ProductionResults.Run(async () => { await s.Check(input.Scope, ct); return await s.With(input.Action == "delete" ? "Cikar" : "Duzenle", x => x.Command(input, ct), ct); }));
        }
    }
}

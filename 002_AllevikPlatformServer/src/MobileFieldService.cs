/*
 * Serves the mobile field-service features: order approvals and order control, collections and
 * their transfer, bans, routes, saved queries and reports, report layout design, and stock
 * analysis. Nearly every entry point first calls Demand, which checks rights and fixes the
 * department; then it opens a company connection, builds a MobileFieldStore through Store and
 * hands the work to it. Scope and Store both read the department field that Demand sets, so Demand
 * must run before either. Writes compare the scope the client sends back with the current Scope
 * and pass the store a Reauthorize callback so rights are checked again during the operation.
 * Calling Planning switches the program code, the approval type and the order-approval columns to
 * sales or purchase planning.
 */
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.Net.Http.Headers;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The primary constructor parameters are copied into read-only fields. Only department and
/// planningKind change after construction, so an instance carries per-request state.
/// </summary>
internal sealed class MobileFieldService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.Extensions.Logging.ILogger<MobileFieldService> logger)
{
    private readonly FormMenu menu = menu;
    private readonly ErpIdentityService identities = identities;
    private readonly ErpDatabaseSettings settings = settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration = configuration;
    private readonly Microsoft.Extensions.Logging.ILogger<MobileFieldService> logger = logger;
    /// <summary>
    /// Static, so it is shared by every instance. It holds one single-slot semaphore per Scope
    /// string and lets RunOrderControl run only once at a time for each user, company and
    /// department.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> ControlGates = new();
    /// <summary>
    /// Starts empty and is set by Demand. Scope read before any Demand has an empty department
    /// segment.
    /// </summary>
    private string department = "";
    /// <summary>
    /// Null unless Planning was called. While null, AccessProgram follows the requested kind,
    /// ApprovalType is 2 and the sales-side columns are used.
    /// </summary>
    private string? planningKind;
    /// <summary>
    /// True when the ERP database settings are not configured, or when Platform:ForceDemo is true.
    /// A missing Platform:ForceDemo key reads as false.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Accepts only "sales" or "purchases" and throws ArgumentException for anything else. It
    /// returns the same instance so the call can be chained before an entry point.
    /// </summary>
    internal MobileFieldService Planning(string kind)
    {
        if (kind is not ("sales" or "purchases")) throw new ArgumentException("Sipariş onay türü geçersiz.");
        planningKind = kind;
        return this;
    }

    /// <summary>
    /// Without planning, the program code comes from MobileFieldSales.Program for the given kind.
    /// With planning, every kind maps to "15-2-3".
    /// </summary>
    private string AccessProgram(string kind)
        => planningKind is null ? MobileFieldSales.Program(kind) : "15-2-3";

    /// <summary>
    /// Built as user id, company id, department and "mobile", joined by colons. For example, user
    /// 7, company 3 and department "A" give "7:3:A:mobile". Clients receive this value and send it
    /// back with writes, so a change of company or department makes the stored value stale.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{department}:mobile";

    /// <summary>
    /// Returns the user's customer access for the program behind kind. It also leaves department
    /// set to a department the user may use. It throws ErpAccessDeniedException on any failed
    /// check, and CardRuleException in demo mode.
    /// </summary>
    private async System.Threading.Tasks.Task<CustomerAccess> Demand(string kind, string permission, System.Threading.CancellationToken ct)
    {
        // Every caller hits this in demo mode. Entry points that should answer in demo mode test
        // Demo themselves before calling Demand.
        if (Demo) throw new CardRuleException("Örnek ortamda mobil ERP kaydı yapılmaz.");
        // The menu is loaded first because the active user, the company and the connections used
        // below all come from it.
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        // Both checks must pass: the user may use the active company, and holds the given
        // permission on the program chosen by AccessProgram.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)
            || !await identities.CustomerPermission(user, permission, ct, AccessProgram(kind))) throw new ErpAccessDeniedException();
        CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, AccessProgram(kind));
        // The active department lives in the system database, not the company database, so a
        // separate system connection is opened for this single read.
        await using SqlConnection system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var row = (await SqlRowReader.Read(system, null, "SELECT AktifBolum FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A null or DBNull department becomes the empty string.
        department = Convert.ToString(row.GetValueOrDefault("AktifBolum")) ?? "";
        // A user with restricted access whose stored department is not allowed falls back to the
        // first allowed department. For example, allowed ["B","C"] with stored "A" gives "B". An
        // empty allowed list is denied.
        if (!access.Unrestricted && !access.Departments.Contains(department))
            department = access.Departments.FirstOrDefault() ?? throw new ErpAccessDeniedException();
        return access;
    }

    /// <summary>
    /// Each store works on the caller's connection and carries the company, the current department,
    /// the access rights and ResolveReportDatabase for report queries. ApprovalType is 1 only for
    /// purchase planning; sales planning and no planning both give 2.
    /// </summary>
    private MobileFieldStore Store(SqlConnection c, CustomerAccess access)
        => new(c, menu.SirketNo, department, settings.CommandTimeoutSeconds, access, ResolveReportDatabase)
        {
            ApprovalType = planningKind == "purchases" ? 1 : 2
        };

    /// <summary>
    /// Runs Demand again, which may reset department, and then has OperationAuthorityScope compare
    /// the scope captured when the operation began with the freshly computed Scope. The stores call
    /// this in the middle of a write, so rights or a department changed since the request started
    /// stop the write.
    /// </summary>
    private async System.Threading.Tasks.Task Reauthorize(string kind, string permission, CustomerAccess expected, string scope, System.Threading.CancellationToken ct)
    {
        await Demand(kind, permission, ct);
        OperationAuthorityScope.Demand(scope, Scope);
    }

    /// <summary>
    /// Computes a discount from one stored order line and the client's target. Nothing here writes
    /// to the database; the result goes back with settled = true.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Discount(int id, MobileDiscountInput input, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("approvals", "Oku", ct);
        var user = await UserOptions(ct);
        // Users who have price and amount fields hidden are refused, unless they are admins.
        if (!menu.AktifKullanici.Admin && user["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool hidden && hidden) throw new ErpAccessDeniedException();
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, access);
        // The order is loaded through the store before its line is read, so the store's checks on
        // order id run first. The returned row itself is not used.
        await store.ApprovalRow(id, null, ct);
        // The line must match both the order id and the requested line id. A line from another
        // order yields no row and is denied.
        var lines = await SqlRowReader.Read(c, null, "SELECT * FROM dbo.SiparisDetaylari WHERE SiparisId=@order AND ID=@id", settings.CommandTimeoutSeconds, ct, ("@order", id), ("@id", input.Line));
        var line = lines.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A missing or null column counts as 0.
        decimal Number(string key) => Convert.ToDecimal(line.GetValueOrDefault(key) ?? 0m);
        // The six stored line discounts Isk1 to Isk6 are passed in order as one array.
        var result = MobileOrderControlRules.Discount(
            Number("Miktar"), Number("Net"), Number("BrmFiyati"), input.Target,
            input.VatIncluded, Number("KdvOran"),
            Enumerable.Range(1, 6).Select(i => Number("Isk" + i)).ToArray(), input.Slot);
        return new { discount = result, settled = true };
    }
    /// <summary>
    /// Reads the current user's approval, pricing, hidden-amount and order-control flags from the
    /// system database as one row. A missing user row is denied. Callers test each flag with "is
    /// bool", so NULL counts as false.
    /// </summary>
    private async System.Threading.Tasks.Task<Dictionary<string, object?>> UserOptions(System.Threading.CancellationToken ct)
    {
        await using SqlConnection c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null,
            @"SELECT AlinanSiparisOnayYetkisi,VerilenSiparisOnayYetkisi,YetkiSatinalmaOnay,YetkiSatisOnay,
DigerYetkiFiyatTutarsalAlanlarKapali,SiparisKontrolServisiAktif FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Lists orders that need approval, plus the actions the user may take on them. In demo mode it
    /// answers with an empty list and no rights before Demand can throw. The recalculate flag is
    /// passed straight to the store.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Approvals(bool pending, System.Threading.CancellationToken ct, bool recalculate = false)
    {
        if (Demo) return new { demo = true, items = Array.Empty<object>(), scope = "demo", canApprove = false, canReject = false, message = "Örnek ortamda sipariş onaylanmaz." };
        CustomerAccess access = await Demand("approvals", "Oku", ct);
        var user = await UserOptions(ct);
        await using (SqlConnection sys = menu.SistemBaglantisiOlustur())
        {
            await sys.OpenAsync(ct);
            // Single() throws when the active company row is missing or appears more than once.
            var global = (await SqlRowReader.Read(sys, null, "SELECT TumAlinanSiparislerdeOnayGerekli,TumVerilenSiparislerdeOnayGerekli FROM dbo.Sirketler WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
            await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            bool hide = !menu.AktifKullanici.Admin && user["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool closed && closed;
            var scope = Scope;
            // The company-wide "approval always required" flag is taken from the given-orders
            // column for purchase planning and from the received-orders column otherwise.
            var items = await Store(c, access).Approvals(pending,
                global[planningKind == "purchases" ? "TumVerilenSiparislerdeOnayGerekli" : "TumAlinanSiparislerdeOnayGerekli"] is bool b && b,
                hide, ct, recalculate);
            // canApprove needs the order-approval flag. canReject accepts that flag or the pricing
            // flag. canControl is always false for purchases and otherwise follows the
            // order-control flag. canAdjust follows the pricing flag alone.
            return new { review = false, scope, items,
                canApprove = user[planningKind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi"] is bool approver && approver,
                canReject = user[planningKind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi"] is bool vendor && vendor || user[planningKind == "purchases" ? "YetkiSatinalmaOnay" : "YetkiSatisOnay"] is bool allowed && allowed,
                canControl = planningKind == "purchases" ? false : user["SiparisKontrolServisiAktif"] is bool control && control,
                canAdjust = user[planningKind == "purchases" ? "YetkiSatinalmaOnay" : "YetkiSatisOnay"] is bool pricing && pricing,
                hide,
                message = "Sipariş kontrolü komutla çalıştırılır. İndirim ayarlama kaynak ekrandaki gibi önizlemedir; kalıcı değişiklik için Düzenle kullanın." };
        }
    }

    /// <summary>
    /// Returns one approval record together with the current scope, with price fields hidden for
    /// non-admins who have them closed.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Approval(int id, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("approvals", "Oku", ct);
        var user = await UserOptions(ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var scope = Scope;
        var data = await Store(c, access).Approval(id,
            !menu.AktifKullanici.Admin && user["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool b && b, ct);
        return new { scope, data };
    }

    /// <summary>
    /// Approving needs the order-approval flag for the current side and a scope that still matches.
    /// Outside planning, no callback is passed. Under planning, the callback receives the store's
    /// transaction, checks rights again, checks program "15-2-3" inside that transaction, and reads
    /// the approval flag again.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Approve(MobileApprovalInput input, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("approvals", "Oku", ct);
        var user = await UserOptions(ct);
        if (user[planningKind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi"] is not bool vendor || !vendor) throw new ErpAccessDeniedException();
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden açın.");
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await Store(c, access).Approve(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct,
            planningKind is null ? null : async tx =>
            {
                await Reauthorize("approvals", "Oku", access, input.Scope, ct);
                await using var system = menu.SistemBaglantisiOlustur();
                await ErpProgramAuthorization.Demand(c, tx, system.Database, menu.AktifKullanici.Id, menu.SirketNo,
                    "15-2-3", "Oku",
                    settings.CommandTimeoutSeconds, ct);
                // The column name is one of two fixed literals, and the system database name is
                // bracket-quoted with "]" doubled. HOLDLOCK keeps a shared lock on the user row
                // until the transaction ends, so the flag cannot be switched off between this
                // check and the commit.
                var flag = (await SqlRowReader.Read(c, tx,
                    $@"SELECT [{(planningKind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi")}] flag FROM [{system.Database.Replace("]", "]]")}].dbo.Kullanicilar WITH(HOLDLOCK) WHERE ID=@id",
                    settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id)))
                    .SingleOrDefault()?.GetValueOrDefault("flag");
                // A missing row, NULL or false all deny, and the exception leaves the store's
                // transaction to end without the approval.
                if (flag is not bool allowed || !allowed)
                    throw new ErpAccessDeniedException();
            });
        return new { settled = true };
    }

    /// <summary>
    /// Rejecting needs the order-approval flag for the current side or the sales pricing flag. The
    /// work is done by OrderEditorService under the approvals program code.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Reject(int id, OrderActionInput input, OrderEditorService orders, System.Threading.CancellationToken ct)
    {
        await Demand("approvals", "Oku", ct);
        var user = await UserOptions(ct);
        if (user[planningKind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi"] is not bool vendor || !vendor)
            if (user["YetkiSatisOnay"] is not bool pricing || !pricing) throw new ErpAccessDeniedException();
        return await orders.PlanningRejection("sales", id, input, ct, AccessProgram("approvals"));
    }

    /// <summary>
    /// Needs edit permission on the collections program and also admin status on the user's
    /// identity. It returns that identity for use as the acting user.
    /// </summary>
    private async System.Threading.Tasks.Task<ErpIdentity> DemandCollectionAdmin(System.Threading.CancellationToken ct)
    {
        await Demand("collections", "Duzenle", ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!user.Admin) throw new ErpAccessDeniedException();
        return user;
    }

    /// <summary>
    /// Lists collections that have no assignee yet, filtered by the optional search text.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CollectionUnassigned(string? search, System.Threading.CancellationToken ct)
    {
        var user = await DemandCollectionAdmin(ct);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new MobileCollectionAssignmentStore(c, menu.SirketNo, Scope, settings.CommandTimeoutSeconds, user.Admin).List(search, ct);
    }

    /// <summary>
    /// Scope and company are captured before the store starts, so the callback can detect a change
    /// of department or company while the assignment runs.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CollectionAssign(MobileCollectionAssignment input, System.Threading.CancellationToken ct)
    {
        var user = await DemandCollectionAdmin(ct);
        var scope = Scope;
        var company = menu.SirketNo;
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var result = await new MobileCollectionAssignmentStore(
            c, company, scope, settings.CommandTimeoutSeconds, user.Admin)
            .Assign(input, user.Id, user.DisplayName, ct, async token =>
            {
                await DemandCollectionAdmin(token);
                // Scope is computed again after DemandCollectionAdmin, which may have changed
                // department. Any difference from the captured values aborts the assignment.
                if (Scope != scope || menu.SirketNo != company) throw new ErpAccessDeniedException();
            });
        return result;
    }

    /// <summary>
    /// The action "reset-transfer" needs edit permission. Every other action string needs delete
    /// permission. The action name itself is interpreted by the store.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CollectionAction(string action, MobileCollectionBatch input, System.Threading.CancellationToken ct)
    {
        var permission = action == "reset-transfer" ? "Duzenle" : "Cikar";
        var access = await Demand("collections", permission, ct);
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var result = await Store(c, access).CollectionAction(action, input,
            menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct,
            () => Reauthorize("collections", permission, access, input.Scope, ct));
        return result;
    }

    /// <summary>
    /// Transfers the selected collections to the accounts. The company's detailed-transfer setting
    /// and the user's hidden-document setting both come from the system database.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Transfer(MobileCollectionTransfer input, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("collections", "Ekle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.");
        await using (SqlConnection sys = menu.SistemBaglantisiOlustur())
        {
            await sys.OpenAsync(ct);
            var company = (await SqlRowReader.Read(sys, null,
                "SELECT CekVeSenetlerCariHareketlereDetayliAktarilsin FROM dbo.Sirketler WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
            var user = (await SqlRowReader.Read(sys, null,
                "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id))).Single();
            await using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            // The hidden-document flag is true for admins, and for non-admins whose
            // GizliBelgeKullanimi is true.
            var result = await Store(c, access).Transfer(input, new MobileTransferContext(menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName,
                company["CekVeSenetlerCariHareketlereDetayliAktarilsin"] is bool detailed && detailed,
                !menu.AktifKullanici.Admin && user["GizliBelgeKullanimi"] is bool hidden && hidden || menu.AktifKullanici.Admin),
                ct, () => Reauthorize("collections", "Ekle", access, input.Scope, ct));
            return result;
        }
    }

    /// <summary>
    /// In demo mode it returns empty lists and no export right before Demand can throw. Each right
    /// flag is checked separately on program "4-2-9".
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Collections(MobileCollectionFilter filter, System.Threading.CancellationToken ct)
    {
        if (Demo)
            return new { demo = true, scope = "demo", data = new { items = Array.Empty<object>(), assigned = Array.Empty<object>() }, canExport = false, message = "Örnek ortamda tahsilat aktarımı yapılmaz." };
        CustomerAccess access = await Demand("collections", "Oku", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // A null identity makes canAssign false here instead of throwing.
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct);
        bool canAssign = user?.Admin == true &&
            await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "4-2-9");
        var scope = Scope;
        var data = await Store(c, access).Collections(filter, ct, canAssign);
        return new { demo = false, scope, data,
            canExport = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "4-2-9"),
            canAssign,
            canRemove = await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, "4-2-9"),
            canTransfer = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "4-2-9"),
            message = "Mali aktarım tüm seçili tahsilatlar ve bağlı kayıtları için birlikte kaydedilir." };
    }

    /// <summary>
    /// Returns one collection with the current scope, which the client must send back with later
    /// writes.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Collection(int id, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("collections", "Oku", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var scope = Scope;
        var data = await Store(c, access).Collection(id, ct);
        return new { scope, data };
    }

    /// <summary>
    /// The restore flag is passed to the store unchanged. The permission needed is edit in both
    /// directions.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CollectionStatus(MobileSave input, bool restore, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("collections", "Duzenle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden açın.");
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await Store(c, access).CollectionStatus(input, restore,
            menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return new { saved = true };
    }

    /// <summary>
    /// Lists bans, routes, reports or queries with a combined version, the caller's rights and the
    /// fixed choice lists. In demo mode it returns empty items with the same choice lists.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> List(string kind, string? salesperson, string? search, System.Threading.CancellationToken ct)
    {
        // The result is discarded. The call runs before the demo branch, so whatever
        // MobileFieldSales.Program does with kind also happens in demo mode.
        AccessProgram(kind);
        if (Demo) return new
        {
            demo = true,
            items = Array.Empty<object>(),
            drivers = Array.Empty<object>(),
            scope = "demo",
            version = "",
            permissions = new { add = false, edit = false, delete = false },
            stocks = MobileFieldSales.StockTypes,
            customerTypes = MobileFieldSales.CustomerTypes,
            days = MobileFieldSales.Days,
            message = "Örnek ortam; ERP kaydı yapılmaz."
        };
        CustomerAccess access = await Demand(kind, "Oku", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c, access);
        // An unknown kind gets past Demand only if AccessProgram accepts it, and then throws
        // ArgumentException here.
        var items = kind switch
        {
            "bans" => await store.Bans(ct),
            "routes" => await store.Routes(salesperson ?? "", null, ct),
            "reports" => await store.Reports(ct),
            "queries" => await store.Queries(ct),
            _ => throw new ArgumentException("Liste türü geçersiz.")
        };
        // Rows are keyed by their ID, or Id, as text, and each row's version becomes the value;
        // CardRecordValues.Version folds them into one list version. ToDictionary throws on
        // repeated keys, including two rows without any id, which both map to "".
        var version = CardRecordValues.Version(items.ToDictionary(r => Convert.ToString(r.GetValueOrDefault("ID", r.GetValueOrDefault("Id"))) ?? "", r => (object?)CardRecordValues.Version(r)));
        // Route customers are loaded only for routes with a salesperson given. The search text
        // applies only to this list.
        var driversRows = kind == "routes" && !string.IsNullOrWhiteSpace(salesperson)
            ? await store.RouteCustomers(search, ct)
            : [];
        var user = menu.AktifKullanici;
        return new
        {
            demo = false, items,
            drivers = driversRows,
            eligibleDriverCount = store.RouteEligibleCount,
            scope = Scope,
            version,
            permissions = new
            {
                add = await identities.CustomerPermission(user, "Ekle", ct, AccessProgram(kind)),
                edit = await identities.CustomerPermission(user, "Duzenle", ct, AccessProgram(kind)),
                delete = await identities.CustomerPermission(user, "Cikar", ct, AccessProgram(kind))
            },
            stocks = MobileFieldSales.StockTypes,
            customerTypes = MobileFieldSales.CustomerTypes,
            days = MobileFieldSales.Days
        };
    }

    /// <summary>
    /// Opens one ban and resolves display names for its stock target, customer target and
    /// salesperson.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> OpenBan(int id, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("bans", "Oku", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c, access);
        var row = await store.Ban(id, null, ct);
        var values = CardRecordValues.Text(row);
        // A missing or non-numeric type becomes -1, which falls outside every range tested below,
        // so no name is looked up.
        var stockType = int.TryParse(values.GetValueOrDefault("STALANTURU"), out var a) ? a : -1;
        var customerType = int.TryParse(values.GetValueOrDefault("CARIALANTURU"), out var b) ? b : -1;
        // An empty code or "-1" gives "". Otherwise the first lookup match's name is used, and the
        // raw code when there is no match or no name.
        async Task<string> Target(string target, int type, string code)
            => string.IsNullOrWhiteSpace(code) || code == "-1"
                ? ""
                : (await store.Lookup(target, type, code, ct, true)).FirstOrDefault()?.GetValueOrDefault("name")?.ToString() ?? code;
        return new
        {
            id, scope = Scope, version = CardRecordValues.Version(row), values,
            stockTargetName = stockType >= 0 && stockType <= 6
                ? await Target("stock", stockType, values.GetValueOrDefault("STDEGER") ?? "") : "",
            customerTargetName = customerType is >= 0 and <= 6 or 13
                ? await Target("customer", customerType, values.GetValueOrDefault("CARIDEGER") ?? "") : "",
            salespersonName = await Target("salespersons", 0, values.GetValueOrDefault("STKODU") ?? "")
        };
    }

    /// <summary>
    /// Delete needs delete permission, an existing id above 0 needs edit permission, and a new
    /// record needs add permission. For example, Id 0 with delete false needs "Ekle".
    /// </summary>
    internal async System.Threading.Tasks.Task<object> SaveBan(MobileSave input, bool delete, System.Threading.CancellationToken ct)
    {
        var access = await Demand("bans", delete ? "Cikar" : input.Id > 0 ? "Duzenle" : "Ekle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.");
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { saved = true, id = await Store(c, access).SaveBan(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, delete) };
    }

    /// <summary>
    /// Removing a route entry needs delete permission and adding one needs add permission. The
    /// scope check comes after Demand so it uses the department Demand settled.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> ChangeRoute(MobileRouteChange input, bool remove, System.Threading.CancellationToken ct)
    {
        var access = await Demand("routes", remove ? "Cikar" : "Ekle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden listeleyin.");
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await Store(c, access).ChangeRoute(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, remove);
    }

    /// <summary>
    /// Looks up candidate targets for a form. In demo mode the item list is empty.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Lookup(string kind, string target, int type, string? search, System.Threading.CancellationToken ct)
    {
        AccessProgram(kind);
        if (Demo) return new { items = Array.Empty<object>() };
        CustomerAccess access = await Demand(kind, "Oku", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { items = await Store(c, access).Lookup(target, type, search, ct) };
    }

    /// <summary>
    /// Runs the order-control check over the store's candidate orders, one order at a time. Each
    /// order's failure is recorded and the loop moves on, while other exception types end the run.
    /// The semaphore is released in finally whatever happens.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> RunOrderControl(System.Threading.CancellationToken ct)
    {
        if (planningKind == "purchases") throw new ArgumentException("Sipariş kontrolü alınan siparişler için kullanılır.");
        CustomerAccess access = await Demand("approvals", "Oku", ct);
        var user = await UserOptions(ct);
        // A user with the order-control service switched off gets an empty result, not an error.
        if (user["SiparisKontrolServisiAktif"] is not bool active || !active)
            return new { processed = 0, warnings = 0, errors = Array.Empty<object>(), message = "Sipariş kontrol servisi bu kullanıcıda kapalı." };
        var expectedScope = Scope;
        // Scope is captured once after Demand, so the gate key and the expected scope for
        // reauthorization are the same string.
        var gate = ControlGates.GetOrAdd(expectedScope, _ => new SemaphoreSlim(1));
        // A zero timeout makes a second concurrent run for the same scope return a message at once
        // instead of waiting.
        if (!await gate.WaitAsync(0, ct)) return new { processed = 0, warnings = 0, errors = Array.Empty<object>(), message = "Bu kullanıcı/şirket için sipariş kontrolü zaten çalışıyor." };
        try
        {
            await using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
            var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
            // The row passed to each order check carries the menu's company code in SirketKodu, in
            // place of the stored value.
            company["SirketKodu"] = menu.SirketNo;
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var store = Store(c, access);
            var ids = await store.ControlCandidates(ct);
            int warnings = 0, processed = 0;
            var errors = new List<object>();
            foreach (var id in ids)
            {
                // Cancellation is checked between orders, so an order already being checked runs
                // to its end first.
                ct.ThrowIfCancellationRequested();
                try { warnings += await store.ControlOrder(id, company, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, async () =>
                {
                    // Before each order the store calls this to check rights and scope again and
                    // to re-read the live order-control flag. Switching the flag off stops the run
                    // with ErpAccessDeniedException.
                    await Reauthorize("approvals", "Oku", access, expectedScope, ct);
                    var liveUser = await UserOptions(ct);
                    if (liveUser["SiparisKontrolServisiAktif"] is not bool liveActive || !liveActive) throw new ErpAccessDeniedException();
                }); processed++; }
                catch (ArgumentException ex) { errors.Add(new { id, message = ex.Message }); }
                catch (CardRuleException ex) { errors.Add(new { id, message = ex.Message }); }
                catch (SqlException ex)
                {
                    errors.Add(new { id, message = $"SQL {ex.Number}: bu siparişin kontrolü geri alındı." });
                    logger.LogWarning("Web App | Mobil sipariş kontrol hatası | Kullanici {UserId} | Sirket {CompanyId} | Siparis {OrderId} | SQL {SqlNumber}",
                        menu.AktifKullanici.Id, menu.AktifSirket.Id, id, ex.Number);
                    // SqlClient can close the connection on severe errors. Later orders could not
                    // use a closed connection, so the loop stops and reports what has been done so
                    // far.
                    if (c.State != System.Data.ConnectionState.Open) break;
                }
            }
            // For example, 10 candidates with 8 checked and 2 failed give "8/10".
            return new { processed, warnings, errors, message = $"Sipariş kontrolü: {processed}/{ids.Length} sipariş işlendi, onaysız uyarı: {warnings}, hatalı sipariş: {errors.Count}." };
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// With dataOnly set it returns the query's id, version and data snapshot. Otherwise it renders
    /// a PDF from the stored layout, which needs report type 1. A missing or non-binary layout
    /// becomes an empty array before normalization.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> RunReport(MobileReportRun input, bool dataOnly, IReportRenderer renderer, System.Threading.CancellationToken ct)
    {
        var access = await Demand("reports", "Oku", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c, access);
        var execution = await store.ExecuteReport(input, ct, dataOnly);
        if (dataOnly) return new { queryId = execution.QueryId, queryVersion = execution.QueryVersion, snapshot = execution.Snapshot };
        if (Convert.ToInt32(execution.Query.GetValueOrDefault("ReportTuru")) != 1)
            throw new CardRuleException("Snap raporunu önce ayrı Matbu web kopyasına dönüştürün. Özgün tasarım korunacaktır.");
        var stored = execution.Query.GetValueOrDefault("ReporDesingLayout") as byte[] ?? [];
        byte[] layout = await ReportLayoutService.NormalizeErpLayout(stored, renderer, ct);
        byte[] pdf = await renderer.Render(layout, execution.Snapshot, "pdf", 1, ct);
        // Rights are checked again after the possibly slow render, and only then is the run logged
        // and the file returned.
        await Demand("reports", "Oku", ct);
        await store.ReportExecuted(execution, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return Microsoft.AspNetCore.Http.Results.File(pdf, "application/pdf", "mobil-rapor.pdf");
    }

    /// <summary>
    /// Runs the query and builds a new layout from the result, with the data member renamed
    /// "Table1". The query name falls back to "Mobil Rapor" when it is null.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> ConvertReport(MobileReportRun input, System.Threading.CancellationToken ct)
    {
        var access = await Demand("reports", "Ekle", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c, access);
        var executed = await store.ExecuteReport(input, ct);
        var layout = ReportLayoutService.ValidateLayout(MobileReportTemplate.Create(
            Convert.ToString(executed.Query["SorguAdi"]) ?? "Mobil Rapor",
            executed.Snapshot with { DataMember = "Table1" }));
        return await store.ConvertSnap(executed, layout,
            menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
    }

    /// <summary>
    /// The layout arrives as Base64. A malformed string becomes ArgumentException instead of
    /// FormatException. The layout is normalized before any database access.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> UploadMobileLayout(int id, MobileReportLayoutInput input, IReportRenderer renderer, System.Threading.CancellationToken ct)
    {
        var access = await Demand("reports", "Duzenle", ct);
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        byte[] uploaded;
        try { uploaded = Convert.FromBase64String(input.Layout); }
        catch (FormatException) { throw new ArgumentException("REPX dosyası okunamadı."); }
        byte[] bytes = await ReportLayoutService.NormalizeErpLayout(uploaded, renderer, ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, access);
        var row = await store.QueryRow(id, null, ct);
        // Only report type 1 accepts an uploaded layout.
        if (Convert.ToInt32(row.GetValueOrDefault("ReportTuru")) != 1)
            throw new CardRuleException("Snap kaydına Matbu tasarımı yüklenmez. Önce ayrı Matbu kopyası oluşturun.");
        // The client's version is passed to the store with the layout, and the version the store
        // returns goes back to the client.
        var version = await store.SaveMobileLayout(id, input.Version, bytes,
            menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return new { version, saved = true };
    }

    /// <summary>
    /// An empty or missing stored layout is replaced by a template generated from the query
    /// snapshot. The session records "mobile:query" so that MobileDesignerScope will accept it
    /// later.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> OpenMobileDesigner(MobileReportRun input, IReportRenderer renderer, WebReportDesignerHost host, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("reports", "Duzenle", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var execution = await Store(c, access).ExecuteReport(input, ct);
        if (Convert.ToInt32(execution.Query.GetValueOrDefault("ReportTuru")) != 1)
            throw new CardRuleException("Snap tasarımı için önce ayrı Matbu kopyası oluşturun.");
        byte[]? stored = execution.Query.GetValueOrDefault("ReporDesingLayout") as byte[];
        byte[] layout = stored is { Length: > 0 }
            ? await ReportLayoutService.NormalizeErpLayout(stored, renderer, ct)
            : ReportLayoutService.ValidateLayout(MobileReportTemplate.Create(
                Convert.ToString(execution.Query["SorguAdi"]) ?? "Mobil Rapor", execution.Snapshot));
        var session = await host.Create(menu.AktifKullanici.Id, menu.AktifSirket.Id, menu.SirketNo,
            "layout", execution.QueryVersion, layout, null, ct, execution.QueryId, execution.Snapshot, null,
            "mobile:query");
        return new { sessionId = session.Id, url = $"/api/report-designer/{session.Id}/Default.aspx", expiresAt = session.ExpiresAt };
    }

    /// <summary>
    /// Accepts the session only when it is a layout session for mobile queries owned by the current
    /// user, company id and company code. The query row is then loaded through the store, so the
    /// store's checks on that id apply, and its result is not used.
    /// </summary>
    internal async System.Threading.Tasks.Task<WebReportDesignSession> MobileDesignerScope(Guid id, WebReportDesignerHost host, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("reports", "Duzenle", ct);
        var session = host.Session(id);
        if (session.Kind != "layout" || session.ReportScope != "mobile:query" || session.UserId != menu.AktifKullanici.Id
            || session.CompanyId != menu.AktifSirket.Id || session.Company != menu.SirketNo)
            throw new ErpAccessDeniedException();
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c, access).QueryRow(session.LayoutId, null, ct);
        return session;
    }

    /// <summary>
    /// Runs inside the host's save lock for the session. It reads the designer's draft.repx from
    /// the session directory, validates it, saves it against the session's version, and records the
    /// new version on the session so the next save builds on it.
    /// </summary>
    internal Task<object> SaveMobileDesigner(ReportLayoutDesignerSave input, WebReportDesignerHost host, System.Threading.CancellationToken ct)
        => host.WithLayoutSaveLock<object>(input.SessionId, async () =>
        {
            var session = await MobileDesignerScope(input.SessionId, host, ct);
            var path = Path.Combine(session.Directory, "draft.repx");
            var info = new FileInfo(path);
            // A missing draft, or one above 5,000,000 bytes, is refused. Exactly 5,000,000 bytes
            // is allowed.
            if (!File.Exists(path) || info.Length > 5_000_000) throw new ArgumentException("Tasarım boyutu geçersiz.");
            var bytes = ReportLayoutService.ValidateLayout(await File.ReadAllBytesAsync(path, ct));
            var access = await Demand("reports", "Duzenle", ct);
            await using SqlConnection c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            var version = await Store(c, access).SaveMobileLayout(session.LayoutId, session.Version, bytes,
                menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
            host.UpdateVersion(session.Id, version);
            return new { saved = true, version };
        }, ct);

    /// <summary>
    /// Copying a query needs add permission and a matching scope. A stale scope gives
    /// ErpAccessDeniedException rather than the message used by the other forms.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CopyQuery(int id, MobileQueryCopy input, System.Threading.CancellationToken ct)
    {
        var access = await Demand("queries", "Ekle", ct);
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await Store(c, access).CopyQuery(id, input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
    }

    internal async System.Threading.Tasks.Task<object> Query(int id, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("queries", "Oku", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var scope = Scope;
        var data = await Store(c, access).Query(id, ct);
        return new { scope, data };
    }

    /// <summary>
    /// An id above 0 updates and needs edit permission. Otherwise a new query is added and needs
    /// add permission.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> SaveQuery(MobileQuerySave input, System.Threading.CancellationToken ct)
    {
        var access = await Demand("queries", input.Id > 0 ? "Duzenle" : "Ekle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.");
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { saved = true, id = await Store(c, access).SaveQuery(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct) };
    }

    internal async System.Threading.Tasks.Task<object> Report(int id, System.Threading.CancellationToken ct)
    {
        CustomerAccess access = await Demand("reports", "Oku", ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var scope = Scope;
        var data = await Store(c, access).Report(id, ct);
        return new { scope, data };
    }

    /// <summary>
    /// Permissions follow SaveBan: delete, then edit when the id is above 0, then add.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> SaveReport(MobileReportSave input, bool delete, System.Threading.CancellationToken ct)
    {
        var access = await Demand("reports", delete ? "Cikar" : input.Id > 0 ? "Duzenle" : "Ekle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.");
        await using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { saved = true, id = await Store(c, access).SaveReport(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, delete) };
    }

    /// <summary>
    /// Maps a database name to a company the user may read reports for. Each company's database is
    /// its own SqlDatabaseName when DatabaseAyri is true, and otherwise the shared database. Names
    /// are compared without regard to case.
    /// </summary>
    private async Task<MobileReportDatabase> ResolveReportDatabase(string database, System.Threading.CancellationToken ct)
    {
        await using SqlConnection system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null,
            "SELECT ID,SirketKodu,DatabaseAyri,SqlDatabaseName FROM dbo.Sirketler", settings.CommandTimeoutSeconds, ct);
        // A blank SharedBusinessDatabase setting means the shared database is the system database
        // itself.
        string shared = string.IsNullOrWhiteSpace(settings.SharedBusinessDatabase) ? system.Database : settings.SharedBusinessDatabase.Trim();
        var candidates = rows.Where(r =>
        {
            string? name = r.GetValueOrDefault("DatabaseAyri") is bool ownDb && ownDb
                ? Convert.ToString(r["SqlDatabaseName"])?.Trim() : shared;
            return string.Equals(name, database, StringComparison.OrdinalIgnoreCase);
        }).ToArray();
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        var companies = candidates.Select(r => Convert.ToString(r["SirketKodu"]) ?? "")
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The active company wins when it uses this database. Otherwise the database must belong
        // to exactly one company code. For example, codes ["01","02"] without the active code give
        // null, and the request is denied.
        string? code = companies.Contains(menu.SirketNo, StringComparer.OrdinalIgnoreCase) ? menu.SirketNo
            : companies.Length == 1 ? companies[0] : null;
        // The chosen company must be usable by the user, who also needs read permission on program
        // "33-001".
        if (string.IsNullOrWhiteSpace(code) || !await identities.CanUseCompanyAsync(user, code, ct)
            || !await identities.CustomerPermission(user, "Oku", ct, "33-001")) throw new ErpAccessDeniedException();
        return new(database, code, await identities.CustomersAsync(user, code, ct, "33-001"));
    }

    /// <summary>
    /// Suggests a default date range and lists the warehouses. The range starts ten days before the
    /// server's local date; for example, today on the 20th gives the 10th to the 20th.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> StockAnalysisOptions(System.Threading.CancellationToken ct)
    {
        var access = await Demand("approvals", "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new
        {
            ilkTarih = DateTime.Today.AddDays(-10),
            sonTarih = DateTime.Today,
            depolar = await Store(c, access).AnalysisWarehouses(ct)
        };
    }

    /// <summary>
    /// Runs the stock analysis, with amount columns hidden for non-admins who have price fields
    /// closed.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> StockAnalysisReport(MobileStockAnalysis input, System.Threading.CancellationToken ct)
    {
        var access = await Demand("approvals", "Oku", ct);
        var options = await UserOptions(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Store(c, access).StockAnalysis(input,
            !menu.AktifKullanici.Admin && options["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool closed && closed, ct);
        return new { items = rows };
    }
}

/*
 * Builds the data an order editor needs before and while a document is edited: the opening
 * defaults and picklists, reference lists, a customer's financial header, and customer or material
 * search results. Each public entry point first validates the document kind and, when `Demo` is
 * set, returns fixed sample data without touching a database. Otherwise it calls `Authorize`,
 * which checks the user's permission and loads the user's options row and the company row, then
 * opens a company connection and runs its queries. Department and authorization-code filters from
 * the returned `CustomerAccess` are applied either in memory or inside the SQL.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    /// <summary>
    /// Demo mode applies when ERP options are not configured, or when `Platform:ForceDemo` is true
    /// even though they are.
    /// </summary>
    bool Demo=>!erpOptions.Configured||configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Missing keys yield an empty string, so callers can compare or test with `IsNullOrEmpty`
    /// without null checks.
    /// </summary>
    static string S(Dictionary<string,object>row,string key)=>Convert.ToString(row.GetValueOrDefault(key),System.Globalization.CultureInfo.InvariantCulture)??"";
    /// <summary>
    /// Missing keys and `DBNull` become 0, so a null `Turu` column reads as type 0.
    /// </summary>
    static decimal N(Dictionary<string,object>row,string key)=>row.GetValueOrDefault(key) is not null and not DBNull?Convert.ToDecimal(row[key],System.Globalization.CultureInfo.InvariantCulture):0;
    Task<List<Dictionary<string,object>>>Rows(SqlConnection c,string sql,CancellationToken ct,params(string,object)[]args)=>SqlRowReader.Read(c,null,sql,erpOptions.CommandTimeoutSeconds,ct,args);
    /// <summary>
    /// Access and permission are resolved for `program` when given, otherwise for the document
    /// type's own program. The system connection lives only for this call, and both `Single` calls
    /// throw unless exactly one user row and one company row exist. The price-field lockout is
    /// skipped for `Cikar`, for `Oku` when `allowRestrictedRead` is set, and for admins. For
    /// everyone else, `DigerYetkiFiyatTutarsalAlanlarKapali` set to true denies access.
    /// </summary>
    async Task<OrderEditorContext>Authorize(string kind,CancellationToken ct,string permission="Ekle",bool allowRestrictedRead=false,string program=null)
    {
        var mode=OrderDocumentTypes.Get(kind);await forms.YukleAsync(ct);
        var user=await identities.FindAsync(forms.AktifKullanici.Id,ct)??throw new ErpAccessDeniedException();
        var access=await identities.CustomersAsync(user,forms.SirketNo,ct,program??mode.Program);
        if(!await identities.CustomerPermission(user,permission,ct,program??mode.Program))throw new ErpAccessDeniedException();
        using var system=forms.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        var options=(await Rows(system,"SELECT * FROM dbo.Kullanicilar WHERE ID=@id",ct,("@id",user.Id))).Single();
        if(permission=="Cikar"||(allowRestrictedRead&&permission=="Oku")||user.Admin)
        {
        }
        else if(options.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed&&closed)
            throw new ErpAccessDeniedException();
        var company=(await Rows(system,"SELECT * FROM dbo.Sirketler WHERE ID=@id",ct,("@id",forms.AktifSirket.Id))).Single();
        return new(mode,access,company,options);
    }
    /// <summary>
    /// A missing `Aktif` column passes, and empty department or authorization codes pass even for
    /// restricted users. For example, `BolumKodu` "02" is denied when `Departments` holds only
    /// "01". Hidden customer types are checked only when `customer` is true.
    /// </summary>
    static void CheckCard(Dictionary<string,object>row,CustomerAccess access,bool customer=false)
    {
        if((row.GetValueOrDefault("Aktif") is bool active&&!active)||
           (!access.Unrestricted&&((!string.IsNullOrEmpty(S(row,"BolumKodu"))&&!access.Departments.Contains(S(row,"BolumKodu")))||
                                   (!string.IsNullOrEmpty(S(row,"YetkiKodu"))&&!access.Codes.Contains(S(row,"YetkiKodu")))||
                                   (customer&&access.HiddenTypes.Contains((short)N(row,"Turu"))))))throw new ErpAccessDeniedException();
    }
    internal async Task<object?>Open(string kind,CancellationToken ct,string permission="Ekle",string? program=null)
    {
        var mode=OrderDocumentTypes.Get(kind);
        if(Demo)return new
        {
            mode,
            demo=true,
            warning="demo",
            defaults=new Dictionary<string,object?>{["Turu"]=mode.Type,["Tarih"]=forms.CalismaTarihi,["IstenilenTeslimTarihi"]=DateTime.Now,["BolumKodu"]="01",["AmbarId"]=1,["PlasiyerId"]=0,["GizliBelge"]=false},
            departments=new[]{new{id="01",name="Merkez"}},
            warehouses=new[]{new{id=1,code="01",name="Merkez"}},
            salespersons=Array.Empty<object>(),
            hiddenRequired=true,
            hiddenTriState=false,
            notices=new[]{"Örnek ortamda mali kayıt yapılmaz."}
        };
        // Authorization runs before any company query, so a denied user never reaches the lookups
        // below.
        var context=await Authorize(kind,ct,permission,false,program);
        using var c=forms.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var departments=await Rows(c,"SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",ct,("@company",forms.SirketNo));
        // Restricted users see only their allowed departments, and the default department below is
        // picked from this filtered list.
        if(!context.Access.Unrestricted)departments=departments.Where(d=>context.Access.Departments.Contains(S(d,"id"))).ToList();
        var warehouses=await Rows(c,"SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",ct,("@company",forms.SirketNo));
        // A null `Aktif` counts as active.
        var salespersons=await Rows(c,"SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY Kodu",ct,("@company",forms.SirketNo));
        // The user's active department is preferred when it is still in the list, otherwise the
        // first one is used; an empty list leaves the default null.
        var department=departments.FirstOrDefault(d=>S(d,"id")==S(context.User,"AktifBolum"))??departments.FirstOrDefault();
        var warehouse=warehouses.FirstOrDefault(w=>S(w,"code")==S(context.User,"AktifAmbarKodu"))??warehouses.FirstOrDefault();
        var hidden=forms.AktifKullanici.Admin||(context.User.GetValueOrDefault("GizliBelgeKullanimi") is bool gizli&&gizli);
        var triState=context.Company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is bool tri&&tri;
        // `&&` binds tighter than `?:`, so this reads: true when hidden documents are allowed and
        // the user's default is on; otherwise null when hidden and tri-state; otherwise false.
        // Example: hidden = true, no user default, triState = true gives null.
        bool? defaultHidden=hidden&&context.User.GetValueOrDefault("GizliBelgeOndeger") is bool def&&def?true:hidden&&triState?null:false;
        var currency=await DefaultOrderCurrency(c,context,kind,ct);
        return new
        {
            mode,demo=false,editable=true,
            key=$"{forms.AktifKullanici.Id}:{forms.AktifSirket.Id}",
            defaults=new Dictionary<string,object?>
            {
                ["Turu"]=mode.Type,["Tarih"]=forms.CalismaTarihi,["IstenilenTeslimTarihi"]=DateTime.Now,
                ["BolumKodu"]=department?.GetValueOrDefault("id"),["AmbarId"]=warehouse?.GetValueOrDefault("id"),["PlasiyerId"]=0,
                ["DovizTuru"]=currency.Type,["DovizKuru"]=currency.Rate,
                ["GizliBelge"]=defaultHidden
            },
            departments,warehouses,salespersons,currency,
            currencies=await OrderCurrencies(c,ct),
            hiddenRequired=hidden,hiddenTriState=triState,
            notices=Array.Empty<string>()
        };
    }
    internal async Task<object>References(string kind,CancellationToken ct,int orderId=0)
    {
        OrderDocumentTypes.Get(kind);
        if(Demo)return new
        {
            regions=Array.Empty<object>(),
            branches=Array.Empty<object>(),
            vatStatuses=Array.Empty<object>(),
            withholding=Array.Empty<object>()
        };
        // Editing an existing order (`orderId` > 0) needs `Duzenle`, while a new order needs
        // `Ekle`.
        var context=await Authorize(kind,ct,orderId>0?"Duzenle":"Ekle");
        using var c=forms.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Only projects whose `Durumu` is 0 or null are read.
        var projects=await Rows(c,
            "SELECT * FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND ISNULL(Durumu,0)=0 ORDER BY Kodu",
            ct,("@company",forms.SirketNo));
        // Projects with no department stay visible to restricted users.
        projects=projects.Where(r=>context.Access.Unrestricted||string.IsNullOrEmpty(S(r,"BolumKodu"))||
                   context.Access.Departments.Contains(S(r,"BolumKodu"))).ToList();
        // Each region label joins code and name, as "P01 · Name".
        var regions=projects.Select(r=>new{id=(int)N(r,"Id"),name=S(r,"Kodu")+" · "+S(r,"Adi")});
        var branches=await Rows(c,
            "SELECT Id id,Kodu+N' · '+ISNULL(Adi,N'') name " +
            "FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company ORDER BY Kodu",
            ct,("@company",forms.SirketNo));
        // Rows with a null or empty `SirketKodu` are shared across companies and are included
        // alongside the company's own rows.
        var vat=await Rows(c,
            "SELECT ID id,OdemeKodu+N' · '+ISNULL(Aciklama,N'') name " +
            "FROM dbo.OdemeTipleri WHERE (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') ORDER BY ID",
            ct,("@company",forms.SirketNo));
        // Company-specific withholding codes sort before shared ones, and then by `Id` within each
        // group.
        var withholding=await Rows(c,
            "SELECT Kodu id,Kodu+N' · '+ISNULL(Adi,N'') name,Pay pay,Payda denominator " +
            "FROM dbo.TevkifatKodlari WHERE SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='' " +
            "ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,Id",
            ct,("@company",forms.SirketNo));
        return new{regions,branches,vatStatuses=vat,withholding};
    }
    internal async Task<object?>CustomerHeader(string kind,int customerId,bool automatic,CancellationToken ct)
    {
        OrderDocumentTypes.Get(kind);
        // The id is validated before the demo branch, so demo mode also rejects 0 or negative ids.
        if(customerId<=0)throw new ArgumentException("Cari hesap seçin.");
        if(Demo)return new
        {
            customerId,code="DEMO001",name="Örnek cari",currency="TRY",riskCurrency="TRY",
            limit=1200M,total=5000M,paid=1500M,remaining=3500M,hasRows=true,
            dueDate=DateTime.Today.AddDays(10),financialDate=DateTime.Today,
            mailTargets=Array.Empty<object>(),aging=Array.Empty<CustomerAgingLine>()
        };
        // `Oku` is requested without `allowRestrictedRead`, so non-admin users with the
        // price-field lockout are denied here.
        var context=await Authorize(kind,ct,"Oku");
        using var c=forms.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // A customer that is missing or belongs to another company raises the same access error as
        // a forbidden one.
        var row=(await Rows(c,"SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",ct,
                ("@id",customerId),("@company",forms.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
        var access=context.Access;
        // These are the same department and code rules as `CheckCard` with `customer` set, but
        // inactive customers are not rejected here.
        if(!access.Unrestricted&&((!string.IsNullOrEmpty(S(row,"BolumKodu"))&&!access.Departments.Contains(S(row,"BolumKodu")))||
           (!string.IsNullOrEmpty(S(row,"YetkiKodu"))&&!access.Codes.Contains(S(row,"YetkiKodu")))||
           access.HiddenTypes.Contains((short)N(row,"Turu"))))throw new ErpAccessDeniedException();
        // The average-due-date flag comes from the company row and is false when that column is
        // missing or not a bool.
        return await CustomerFinancialReader.DocumentHeader(c,forms.SirketNo,row,
            context.Company.GetValueOrDefault("BelgelerdeOrtalamaVadeGorunsun") is bool average&&average,automatic,
            erpOptions.CommandTimeoutSeconds,ct,true);
    }
    internal async Task<object?>Lookup(string kind,string target,string? search,CancellationToken ct,int orderId=0)
    {
        OrderDocumentTypes.Get(kind);
        // Searches longer than 100 characters and any target other than customers or materials are
        // rejected before any database work.
        if(search?.Length>100||target is not("customers"or"materials"))throw new ArgumentException("Sipariş rehberi geçersiz.");
        if(Demo&&target=="customers")return new{rows=CustomerLookupReader.Demo(),demo=true};
        if(Demo)return new{rows=(target=="customers"?new[]{new{id=1,code="DEMO-C001",name="Örnek cari"}}:
                            new[]{new{id=1,code="DEMO-M001",name="Örnek malzeme"}}).Cast<object>().ToArray(),demo=true};
        var context=await Authorize(kind,ct,orderId>0?"Duzenle":"Ekle");
        using var c=forms.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        if(target=="customers")
        {
            // Customer searches are delegated to `CustomerLookupReader`, so the hand-built SQL
            // below runs only for materials.
            var customerRows=await CustomerLookupReader.Read(
                c,forms.SirketNo,context.Access,search??"",erpOptions.CommandTimeoutSeconds,
                ct,true,true,false);
            return new{rows=customerRows,demo=false};
        }
        var table=target=="customers"?"Cariler":"Malzemeler";
        var key=target=="customers"?"CariId":"MalzemeId";
        await using var q=new SqlCommand{Connection=c,CommandTimeout=erpOptions.CommandTimeoutSeconds};
        // Adds one parameter per value and returns their names joined by commas. For example,
        // codes {"A","B"} become "@code0,@code1". An empty input returns an empty string, which
        // drops the `IN` clause below.
        string InList(IEnumerable<string>values,string prefix)
        {
            var names=new List<string>();var index=0;
            foreach(var value in values){var name="@"+prefix+index++;q.Parameters.AddWithValue(name,value);names.Add(name);}
            return string.Join(',',names);
        }
        q.Parameters.AddWithValue("@company",forms.SirketNo);q.Parameters.AddWithValue("@search",search??"");
        // A blank or whitespace-only search adds no filter; otherwise `@search` must appear
        // anywhere in "Kodu Adi".
        var where="SirketKodu=@company AND ISNULL(Aktif,1)=1";if(!string.IsNullOrWhiteSpace(search))where+=" AND CHARINDEX(@search,ISNULL(Kodu,N'')+N' '+ISNULL(Adi,N''))>0";
        // Materials whose `Turu` is 5 are excluded, and a null `Turu` is kept.
        if(target=="materials")where+=" AND ISNULL(Turu,0)<>5";
        if(!context.Access.Unrestricted)
        {
            var codes=InList(context.Access.Codes,"code");
            var departments=InList(context.Access.Departments,"dep");
            where+=" AND (BolumKodu IS NULL OR BolumKodu=N''"+(departments.Length>0?" OR BolumKodu IN("+departments+")":"")+
                   ") AND (YetkiKodu IS NULL OR YetkiKodu=N''"+(codes.Length>0?" OR YetkiKodu IN("+codes+")":"")+")";
            // Hidden types are numeric values joined directly into the SQL text rather than passed
            // as parameters.
            if(target=="customers"&&context.Access.HiddenTypes.Count>0)where+=" AND (Turu IS NULL OR Turu NOT IN("+string.Join(',',context.Access.HiddenTypes)+"))";
        }
        // At most 101 rows are returned, ordered by code and then by id so that rows with the same
        // code keep a stable order.
        q.CommandText=$"SELECT TOP(101) {key} id,Kodu code,Adi name,{MaterialLookupPresentation.Columns(table)} FROM dbo.{table} WHERE {where} ORDER BY Kodu,{key}";
        await using var reader=await q.ExecuteReaderAsync(ct);
        return new{rows=await SqlInvoiceReader.Rows(reader,ct),demo=false};
    }
}

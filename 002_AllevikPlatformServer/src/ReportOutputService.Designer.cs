namespace Allevik.Platform.Server;
using System.Security.Claims;
using Application;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Text;
internal sealed partial class ReportOutputService {
    internal async Task<object> LoadLayout(ReportLayoutFileRequest input,CancellationToken ct){
        await Demand(input.Filter,ct);await design.Demand("Ekle",ct);
        ReportLayoutService.ValidateMetadata(input.Name,1);
        if(string.IsNullOrWhiteSpace(input.Xml))throw new ArgumentException("Dizayn dosyasının içeriği boş olamaz.");
        var bytes=await ReportLayoutService.NormalizeErpLayout(Encoding.UTF8.GetBytes(input.Xml),renderer,ct);
        var id=await layouts.Create(new ReportLayoutCreate(input.Filter.Module,input.Filter.Type,input.Name,1,0,null),bytes,ct);
        return new{key="web:"+id};
    }
    internal async Task<object> AdvancedOptions(ReportPrintFilter input,CancellationToken ct){
        await Demand(input,ct);await design.Demand("Duzenle",ct);
        int sourceId=menu.AktifSirket.Id;
        var companies=await menu.YetkiliSirketlerAsync(ct);
        return new{sourceId,companies,admin=menu.AktifKullanici.Admin};
    }
    internal async Task<object> Advanced(ReportLayoutAdvancedRequest input,CancellationToken ct){
        if(!input.Confirmed||input.Action is not("copy-company"or"mail-default"or"all-default"))throw new ArgumentException("Dizayn işlemini onaylayın.");
        var filter=input.Filter;await Demand(filter,ct);await design.Demand("Duzenle",ct);
        if(input.Action=="all-default"&&!menu.AktifKullanici.Admin)throw new ErpAccessDeniedException();
        if(input.Action=="copy-company"||!filter.Erp)await design.Demand("Ekle",ct);
        await SelectedLayout(filter,ct);
        var bytes=await Layout(filter,ct);
        ReportLayoutSource source;
        if(filter.Erp){using var sourceConnection=menu.SirketBaglantisiOlustur();
            await sourceConnection.OpenAsync(ct);
            source=await ReportLayoutAdvancedStore.ErpSource(sourceConnection,settings.CommandTimeoutSeconds,menu.SirketNo,filter,ct);
        }else{var local=await layouts.Read(filter.LayoutId,ct);
            if(!string.Equals(Convert.ToHexString((byte[])local["revision"]),filter.Version,StringComparison.OrdinalIgnoreCase))throw new CardRuleException("Dizayn değişti. Listeyi yenileyin.",409);
            source=new ReportLayoutSource(Convert.ToString(local["name"])??"",bytes,false,false,Convert.ToInt32(local["copies"]));
        }
        string company=menu.SirketNo;
        int[] users=[];
        string connection;
        if(input.Action=="copy-company"){var target=(await menu.YetkiliSirketlerAsync(ct)).SingleOrDefault(i=>i.Id==input.CompanyId)??throw new ErpAccessDeniedException();
            var resolved=await new SqlCompanyCatalog(settings).ResolveAsync(target.Id,ct);company=target.Code;connection=resolved.Item1;
        }else{using var local=menu.SirketBaglantisiOlustur();connection=local.ConnectionString;
            if(input.Action=="all-default"){using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);users=await ReportLayoutAdvancedStore.UserIds(system,settings.CommandTimeoutSeconds,ct);}
        }
        using var destination=new SqlConnection(connection);await destination.OpenAsync(ct);
        int id=await ReportLayoutAdvancedStore.Apply(destination,settings.CommandTimeoutSeconds,company,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,filter,source,input.Action,users,ct);
        return new{key="erp:"+id,company};
    }
}

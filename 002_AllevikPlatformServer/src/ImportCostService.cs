/*
 * Serves import-cost list, preview and apply requests. Each one checks permissions through access
 * under the same form code first, then opens a new company connection and delegates to a store
 * created for that connection. Demo mode lists no rows, refuses previews and is never writable.
 */
using System.Text.Json;using Microsoft.AspNetCore.Hosting;using Microsoft.Data.SqlClient;using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed class ImportCostService(FormMenu menu,ForeignTradeAccess access,ErpDatabaseSettings settings,IWebHostEnvironment environment)
{
 /// <summary>
 /// The store is bound to the given connection, the current company number and the configured
 /// command timeout.
 /// </summary>
 private ImportCostStore Store(SqlConnection c)=>new(c,menu.SirketNo,settings.CommandTimeoutSeconds);
 internal async Task<object> List(DateTime? from,DateTime? to,bool load,CancellationToken ct)
 {
  await access.Demand("22-2-9","Oku",ct);
  // Item1 and Item2 of the computed range are passed to the store as the start and end dates.
  var r=ImportCostRules.Range(from,to,DateTime.Today);var rows=new List<Dictionary<string,object?>>();
  // When load is false or demo is on, no connection is opened and the list stays empty.
  if(load&&!access.Demo){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);rows=await Store(c).List(r.Item1,r.Item2,ct);}
  // Each row is copied with a lowercase "id" mirroring "Id", so every row must contain "Id".
  rows=rows.Select(x=>new Dictionary<string,object?>(x,StringComparer.Ordinal){["id"]=x["Id"]}).ToList();
  return new{records=rows,scope=access.Demo?"demo":access.Scope,demo=access.Demo,mode=await ForeignTradeCatalog.Mode(environment,"import-costs",ct),writable=!access.Demo&&await access.Allowed("22-2-9","Duzenle",ct)};
 }
 /// <summary>
 /// Demo users pass the read check but are still refused, which the endpoint reports as 403.
 /// </summary>
 internal async Task<object> Preview(int id,CancellationToken ct){await access.Demand("22-2-9","Oku",ct);if(access.Demo)throw new ErpAccessDeniedException();using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c).Preview(id,ct);}
 /// <summary>
 /// The active user's id and display name go to the store with the command.
 /// </summary>
 internal async Task<object> Apply(int id,ImportCostCommand input,CancellationToken ct){await access.Write("22-2-9",input.Scope,"Duzenle",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c).Apply(id,input,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,ct);}
}

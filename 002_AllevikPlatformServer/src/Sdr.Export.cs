/*
 * Builds the complete SDR export for the current company and guards it with a per-company lock.
 * Lock and Unlock take and release a session-owned application lock on the shared connection, so a
 * second export for the same company fails at once instead of waiting. Build reads materials,
 * customers, document headers, warehouses, representatives and detail lines inside one
 * serializable transaction. It narrows them by date, category, department, hidden-document and
 * customer-type access, then maps them through SdrRecordRules into ordered batches plus warnings
 * for skipped invoice lines.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace Allevik.Platform.Server;

internal sealed partial class SdrStore
{
   internal async Task Lock(CancellationToken ct)
   {
      // With a lock timeout of 0, sp_getapplock returns a negative code instead of waiting when
      // another session holds the lock. Because the owner is the session, the lock outlives any
      // transaction and stays held until Unlock runs on this same connection.
      using var c = new SqlCommand("DECLARE @result int;EXEC @result=sys.sp_getapplock @Resource=@name,@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=0;SELECT @result", db) { CommandTimeout = timeout };
      c.Parameters.AddWithValue("@name", "Web App:SDR:" + Actor.Company);
      var result = await c.ExecuteScalarAsync(ct);
      if (Convert.ToInt32(result) < 0) throw new Application.CardRuleException("Bu şirket için Açılım SDR aktarımı sürüyor.", 409);
   }
   internal async Task Unlock()
   {
      using var c = new SqlCommand("EXEC sys.sp_releaseapplock @Resource=@name,@LockOwner=N'Session'", db) { CommandTimeout = timeout };
      c.Parameters.AddWithValue("@name", "Web App:SDR:" + Actor.Company);
      await c.ExecuteNonQueryAsync();
   }
   // read every source table in one serializable transaction
   internal async Task<SdrBuild> Build(SdrCommand input, CancellationToken ct)
   {
      // The range check applies only when date filtering is on. A start year before 1753 is
      // rejected because that is the lowest year SQL Server's datetime type accepts.
      if (input.DateFilter && (input.Start.Year < 1753 || input.End.Year > 9999 || input.Start.Date > input.End.Date)) throw new ArgumentException("Tarih aralığını kontrol edin.");
      var warnings = new List<string>();
      using var tx = db.BeginTransaction(IsolationLevel.Serializable);
      var category = input.Category ?? "";
      // materialize unique master rows usable by every record mapper
      const string materialColumns = "m.MalzemeId,m.SirketKodu,m.Kodu,m.Adi,m.Brm1,m.Brm2,m.Brm3,m.Kdv,m.Brm2Carpan,m.Brm3Carpan,m.Kategorikodu,m.YetkiKodu,m.BolumKodu";
      // build the unfiltered dependency universe from the complete live stock snapshot
      var allMaterials = await Rows("SELECT " + materialColumns + " FROM dbo.Malzemeler m WITH(HOLDLOCK) WHERE m.SirketKodu=@company AND {scope} ORDER BY m.MalzemeId", tx, ct, true, "m", ("@company", Actor.Company));
      // scope the category menu to the master category itself
      var selected = input.CategoryFilter
         ? await Rows("SELECT " + materialColumns + " FROM dbo.Malzemeler m WITH(HOLDLOCK) WHERE m.SirketKodu=@company AND {scope} AND m.Kategorikodu=@category ORDER BY m.MalzemeId", tx, ct, true, "m", ("@company", Actor.Company), ("@category", category))
         : allMaterials;
      // constrain both the cross-join universe and export set to scoped materials
      var allMaterialMap = allMaterials.ToDictionary(r => I(r, "MalzemeId"));
      // ToDictionary throws if two rows share a MalzemeId, so every material map assumes the key
      // is unique.
      var selectedMap = selected.ToDictionary(r => I(r, "MalzemeId"));
      // Customers whose type is hidden from a restricted user are dropped. A header is then kept
      // only if its customer Id is 0 or the customer survived this filter.
      var customers = (await Rows("SELECT c.CariId,c.SirketKodu,c.Kodu,c.Adi,c.Il,c.Ilce,c.Turu,c.YetkiKodu,c.BolumKodu FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.SirketKodu=@company AND {scope} ORDER BY c.CariId", tx, ct, true, "c", ("@company", Actor.Company)))
         .Where(c => Actor.Access.Unrestricted || !Actor.Access.HiddenTypes.Contains((short)I(c, "Turu"))).ToDictionary(r => I(r, "CariId"));
      var headers = (await Rows("SELECT b.BelgeId,b.CariId,b.No,b.Tarih,b.Turu,b.Durumu,b.PlasiyerId,b.SirketKodu,b.YetkiKodu,b.BolumKodu,b.GizliBelge FROM dbo.Belgeler b WITH(HOLDLOCK) WHERE b.SirketKodu=@company AND {scope} AND (@hidden=1 OR ISNULL(b.GizliBelge,0)=0) ORDER BY b.BelgeId", tx, ct, true, "b", ("@company", Actor.Company), ("@hidden", authority.AllowHidden)))
         .Where(b => I(b, "CariId") == 0 || customers.ContainsKey(I(b, "CariId"))).ToDictionary(r => I(r, "BelgeId"));
      // Produces twelve column references, "d.Isk1,d.Isk1Tutar" through "d.Isk6,d.Isk6Tutar".
      var discounts = string.Join(',', Enumerable.Range(1, 6).SelectMany(i => new[] { "d.Isk" + i, "d.Isk" + i + "Tutar" }));
      // For a restricted user with departments ["A","B"], this becomes "(d.BolumKodu IS NULL OR
      // d.BolumKodu=N'' OR d.BolumKodu IN (@department0,@department1))". The next line binds those
      // names in the same order.
      var department = Actor.Access.Unrestricted ? "1=1" : "(d.BolumKodu IS NULL OR d.BolumKodu=N''" + (Actor.Access.Departments.Count > 0 ? " OR d.BolumKodu IN (" + string.Join(',', Actor.Access.Departments.Select((_, i) => "@department" + i)) + ")" : "") + ")";
      var parameters = new List<(string, object?)> { ("@company", Actor.Company), ("@hidden", authority.AllowHidden) }; parameters.AddRange(Actor.Access.Departments.Select((v, i) => ("@department" + i, (object?)v)));
      // Collects the documents that have at least one visible detail line for a material in the
      // chosen category. The scope is applied through alias m, so it restricts materials rather
      // than detail lines.
      var categoryHeaders = input.CategoryFilter
         ? new HashSet<int>((await Rows("SELECT DISTINCT d.BelgeId FROM dbo.BelgeDetaylari d WITH(HOLDLOCK) JOIN dbo.Malzemeler m WITH(HOLDLOCK) ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE d.SirketKodu=@company AND m.Kategorikodu=@category AND {scope} AND " + department + " AND (@hidden=1 OR ISNULL(d.GizliBelge,0)=0)", tx, ct, true, "m", [.. parameters, ("@category", category)])).Where(r => r.GetValueOrDefault("BelgeId") is not null).Select(r => I(r, "BelgeId")))
         : [];
      // A header qualifies when its Turu is 8, 3 or 9, its Durumu is non-null and 0, its date
      // falls between the start date and 23:59:59.099 on the end date, and, under category
      // filtering, it appears in categoryHeaders.
      var sales = headers.Values.Where(h => new[] { 8, 3, 9 }.Contains(I(h, "Turu")) && h.GetValueOrDefault("Durumu") is not null && I(h, "Durumu") == 0 &&
         (!input.DateFilter || (h.GetValueOrDefault("Tarih") is DateTime d && d >= input.Start.Date && d <= input.End.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(99))) &&
         (!input.CategoryFilter || categoryHeaders.Contains(I(h, "BelgeId")))).ToArray();
      // forbid an orphan sales reference before any SDR dependency exists
      if (sales.Any(h => h.GetValueOrDefault("CariId") is null)) throw new Application.CardRuleException("Açılım SDR cari paketinin kaynak belgesinde cari alanı boş. ERP kaydını kontrol edin.", 409);
      // Only the customers referenced by qualifying headers go into the customer batch.
      var customerIds = new HashSet<int>(sales.Select(h => I(h, "CariId")));
      var depots = await Rows("SELECT ID,SirketKodu,AmbarKodu,Adi FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY ID", tx, ct, false, "", ("@company", Actor.Company));
      var representatives = (await Rows("SELECT PlasiyerId,SirketKodu,Kodu,Adi FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY PlasiyerId", tx, ct, false, "", ("@company", Actor.Company)))
         .ToDictionary(r => I(r, "PlasiyerId"));
      List<Dictionary<string, object?>> materialRows;
      // An InvalidOperationException from the material mapper becomes a 409, with its message
      // extended.
      try { materialRows = selected.Select(Allevik.Platform.Application.SdrRecordRules.Material).ToList(); }
      catch (InvalidOperationException ex) { throw new Application.CardRuleException(ex.Message + ". ERP malzeme kartını kontrol edin.", 409); }
      // keep batches in dependency order
      var batches = new List<SdrBatch>
      {
         new("CariDataTransfer","cari_list","CariTanim_VM",customers.Values.Where(c=>customerIds.Contains(I(c,"CariId"))).Select(Allevik.Platform.Application.SdrRecordRules.Customer).ToList(),"Cari Hesaplar"),
         new("StokDataTransfer","stok_list","StokTanim_VM",materialRows,"Stok Kartları"),
         new("DepoDataTransfer","depo_list","DepoTanim_VM",depots.Select(Allevik.Platform.Application.SdrRecordRules.Warehouse).ToList(),"Depolar"),
         new("PlasiyerDataTransfer","plasiyer_list","PlasiyerTanim_VM",representatives.Values.Select(Allevik.Platform.Application.SdrRecordRules.Sales).ToList(),"Satış Tems(Plasiyer)"),
      };
      // emit the selected material's complete warehouse universe, including stock-neutral rows
      var quantities = (await Rows("SELECT m.MalzemeId,p.ID depot,SUM(h.AnaMiktari*h.GirisCikisKodu) amount FROM dbo.Malzemeler m WITH(HOLDLOCK) CROSS JOIN dbo.MalzemeAmbarlari p WITH(HOLDLOCK) LEFT JOIN dbo.BelgeDetaylari h WITH(HOLDLOCK) ON h.MalzemeId=m.MalzemeId AND (h.AmbarKodu=p.AmbarKodu OR h.AmbarKodu IS NULL AND p.AmbarKodu IS NULL) AND h.SirketKodu=@company WHERE m.SirketKodu=@company AND p.SirketKodu=@company AND {scope} AND (@filter=0 OR m.Kategorikodu=@category) GROUP BY m.MalzemeId,p.ID", tx, ct, true, "m", ("@company", Actor.Company), ("@filter", input.CategoryFilter), ("@category", category)))
         .ToDictionary(r => (I(r, "MalzemeId"), I(r, "depot")), r => r.GetValueOrDefault("amount") is null ? (decimal?)null : Convert.ToDecimal(r["amount"]));
      // The batch is ordered warehouse first: for example, 3 warehouses and 2 selected materials
      // give 6 rows, and any pair missing from the quantities map passes null.
      batches.Add(new("StokBakiyeDataTransfer","bakiye_list","StokBakiyeTanim_VM",depots.SelectMany(p=>selected.Select(m=>Allevik.Platform.Application.SdrRecordRules.Balance(m,p,quantities.GetValueOrDefault((I(m,"MalzemeId"),I(p,"ID")))))).ToList(),"Stok Bakiyeleri"));
      // keep only details of selected materials within the date range whose header is mapped
      var detailSql = $"SELECT d.ID,d.MalzemeId,d.BelgeId,d.Turu,d.GirisCikisKodu,d.Tarih,d.Brm,d.BrmCarpani,d.Miktar,d.AmbarKodu,d.BrmFiyati,d.Net,d.KdvOran,{discounts} FROM dbo.BelgeDetaylari d WITH(HOLDLOCK) WHERE d.SirketKodu=@company AND d.Turu IN(8,3,9,1,6,4) AND d.GirisCikisKodu<>0 AND {department} AND (@hidden=1 OR ISNULL(d.GizliBelge,0)=0) ORDER BY d.ID";
      // The query returns every visible detail line of the listed types for the company. Material
      // and date filtering then happen in memory below.
      var details = await Rows(detailSql, tx, ct, false, "", [.. parameters]);
      var invoices = new List<Dictionary<string, object?>>();
      // A detail line whose header was excluded above, for hidden status, customer access or
      // scope, is skipped without a warning.
      foreach (var d in details.Where(d => selectedMap.ContainsKey(I(d, "MalzemeId")) &&
         (!input.DateFilter || (d.GetValueOrDefault("Tarih") is DateTime t && t >= input.Start.Date && t <= input.End.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(99)))))
         if (headers.TryGetValue(I(d, "BelgeId"), out var h))
         {
            // apply all dependent master defaults only after the detail's parent header exists
            var invoice = Allevik.Platform.Application.SdrRecordRules.Invoice(d, h, allMaterialMap.GetValueOrDefault(I(d, "MalzemeId")), customers.GetValueOrDefault(I(h, "CariId")), representatives.GetValueOrDefault(I(h, "PlasiyerId")));
            if (invoice.Row is not null) invoices.Add(invoice.Row);
            // record exact detail-specific refusal without hiding valid invoice data
            else warnings.Add("Fatura detay " + I(d, "ID") + " atlandı: " + invoice.Error);
         }
      batches.Add(new("FaturaDataTransfer","fatura_list","FaturaDetayTanim_VM",invoices,"Fatura Detayları"));
      // The commit ends the read locks. Nothing was written, so the result depends only on the
      // snapshot read here.
      await tx.CommitAsync(ct);
      return new(batches, [.. warnings]);
   }
}

/*
 * Validates a pending material card edit inside the caller's SQL transaction and also adjusts it
 * before it is saved. Each check reads the effective value, which is the pending change if there
 * is one and otherwise the stored row value. Most lookups use HOLDLOCK on the caller's connection
 * and transaction, so the rows they read stay stable until commit. The company settings query
 * instead opens its own system connection outside that transaction. Besides throwing rule or
 * access exceptions, it writes derived VAT and withholding values into changes, so the caller must
 * save changes only after this returns.
 */
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed class SqlMaterialEditingValidator(FormMenu menu, ErpDatabaseSettings settings)
{
    internal async Task Validate(SqlConnection c, SqlTransaction t, Dictionary<string, object> row, Dictionary<string, object> changes, CustomerAccess access, CancellationToken ct)
    {
        // A key that is present in changes with a null value yields null, not the stored value.
        object Value(string key) => changes.TryGetValue(key, out var value) ? value : row.GetValueOrDefault(key);
        string Text(string key) => Convert.ToString(Value(key)) ?? "";
        // Uses the effective codes, so an edit fails both when it moves a card out of the user's
        // scope and when it edits a card that is already outside it.
        var scopeOk = Allevik.Platform.Application.MaterialCardRules.InScope(access.Unrestricted, access.Codes, access.Departments, Text("YetkiKodu"), Text("BolumKodu"));
        if (!scopeOk) throw new ErpAccessDeniedException();
        // Department is enforced only when the edit touches it.
        if (changes.ContainsKey("BolumKodu") && string.IsNullOrWhiteSpace(Text("BolumKodu"))) throw new Allevik.Platform.Application.CardRuleException("Şb/Bölüm seçimi zorunludur.");
        if (changes.ContainsKey("Turu"))
        {
            var type = Convert.ToInt32(Value("Turu") ?? -1);
            // A missing type becomes -1 and is rejected. A stored service type cannot become a
            // non-service type, but a non-service type may become a service type.
            if (type < 0 || type >= MaterialCatalog.Types.Length || (MaterialPresentation.IsService(Convert.ToInt32(row["Turu"] ?? 0)) && !MaterialPresentation.IsService(type))) throw new Allevik.Platform.Application.CardRuleException("Kart modu için uygun ERP malzeme türünü seçin.");
            if (Allevik.Platform.Application.MaterialCardEditing.RequiresChildTypeCheck(Convert.ToInt32(row["MalzemeId"]), type))
            {
                // TOP(1) is enough, because any card whose MalzemeSinifId points at this card
                // counts as a child.
                var children = await SqlRowReader.Read(c, t, "SELECT TOP(1) MalzemeId FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeSinifId=@id", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", row["MalzemeId"]));
                if (children.Count > 0) throw new Allevik.Platform.Application.CardRuleException("Alt kartları bulunan malzeme sınıfının türü değiştirilemez.");
            }
        }
        if (changes.ContainsKey("TasinmazTipi") && Convert.ToInt32(Value("TasinmazTipi") ?? 0) > 0)
        {
            // LINQ Single throws unless exactly one row matches the id.
            var rate = (await SqlRowReader.Read(c, t, "SELECT KdvOrani FROM dbo.TasinmazTipi WITH(HOLDLOCK) WHERE Id=@id", settings.CommandTimeoutSeconds, ct, ("@id", Value("TasinmazTipi")))).Single()["KdvOrani"];
            // Fills Kdv and AlisKdv from the rate only where the edit does not set them itself.
            if (rate is not null) foreach (var field in new[] { "Kdv", "AlisKdv" }) if (!changes.ContainsKey(field)) changes[field] = Convert.ToDecimal(rate);
        }
        if ((changes.ContainsKey("HksUrunCinsId") || changes.ContainsKey("HksUrunMiktarBrm1Id")) && Convert.ToInt32(Value("HksUrunMiktarBrm1Id") ?? 0) > 0)
        {
            // The unit must belong to the same product as the chosen kind, and the match must be
            // exactly one row.
            var relation = await SqlRowReader.Read(c, t, "SELECT u.HksId FROM dbo.HksUrunMiktarBirimleri u WITH(HOLDLOCK) JOIN dbo.HksUrunCinsleri k WITH(HOLDLOCK) ON k.UrunId=u.UrunId WHERE u.HksId=@unit AND k.HksId=@kind", settings.CommandTimeoutSeconds, ct, ("@unit", Convert.ToInt32(Value("HksUrunMiktarBrm1Id"))), ("@kind", Value("HksUrunCinsId")));
            if (relation.Count != 1) throw new Allevik.Platform.Application.CardRuleException("HKS miktar birimi seçilen ürün cinsine ait olmalı.");
        }
        foreach (var field in new[] { "MalzemeSinifId", "DepozitoBaglantiId" })
        {
            // && binds tighter than ||. The field is skipped when neither it nor Turu changed, or
            // when its effective id is zero or less. A Turu change therefore rechecks both links.
            if (!changes.ContainsKey(field) && !changes.ContainsKey("Turu") || Convert.ToInt32(Value(field) ?? 0) <= 0) continue;
            var id = Convert.ToInt32(Value(field)); var self = Convert.ToInt32(row["MalzemeId"]); var seen = new HashSet<int> { self };
            // The first linked card must have type 7 for a deposit link, and 6 or 5 for a class,
            // depending on whether this card is a service.
            var expected = field == "DepozitoBaglantiId" ? 7 : MaterialPresentation.IsService(Convert.ToInt32(Value("Turu") ?? 0)) ? 6 : 5; var first = true;
            while (id > 0)
            {
                // seen starts with the card's own id, so a chain that points back to this card, or
                // repeats any id, fails. The 1000 limit caps the walk.
                if (!seen.Add(id) || seen.Count > 1000) throw new Allevik.Platform.Application.CardRuleException("Malzeme sınıfı/bağlantısı döngü oluşturamaz.");
                using var command = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = settings.CommandTimeoutSeconds };
                // Each level is restricted to the user's scope, so an ancestor outside it fails as
                // not found.
                var access2 = MaterialService.Scope(command, access, "m"); command.Parameters.AddWithValue("@company", menu.SirketNo); command.Parameters.AddWithValue("@id", id);
                command.CommandText = "SELECT m.Turu,m.Aktif,m.MalzemeSinifId FROM dbo.Malzemeler m WITH(HOLDLOCK) WHERE m.MalzemeId=@id AND m.SirketKodu=@company AND " + access2;
                var found = await MaterialService.Read(command, ct);
                // Type and active state are checked only on the first link. Higher ancestors only
                // need to exist and be accessible.
                if (found.SingleOrDefault() is null || first && (Convert.ToInt32(found[0]["Turu"] ?? -1) != expected || found[0]["Aktif"] is not true)) throw new Allevik.Platform.Application.CardRuleException("Uygun türde, aktif ve erişilebilir malzeme seçin.");
                first = false;
                // A deposit link is checked one level deep. A class is followed up through
                // MalzemeSinifId until that id is 0.
                if (field == "DepozitoBaglantiId") break; id = Convert.ToInt32(found[0]["MalzemeSinifId"] ?? 0);
            }
        }
        // Maps each company setting column to the card field it makes mandatory.
        var required = new Dictionary<string, string> { ["MalzemeKategoriZorunlu"] = "Kategorikodu", ["MalzemeAltKategoriZorunlu"] = "AltKategorikodu", ["MalzemeGrubuZorunlu"] = "GrupKodu", ["MalzemeKod1Zorunlu"] = "Ozelkod1", ["MalzemeKod2Zorunlu"] = "Ozelkod2", ["MalzemeKod3Zorunlu"] = "Ozelkod3", ["MalzemeOdemeKoduZorunlu"] = "OdemeKodu" };
        using (var system = menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            // Reads the table's columns first, so only setting columns that exist are selected.
            var cols = await SqlRowReader.Read(system, null, "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Sirketler')", settings.CommandTimeoutSeconds, ct);
            var names = cols.Select(x => Convert.ToString(x["name"])!).ToHashSet();
            var present = required.Keys.Where(names.Contains).ToArray();
            if (present.Length > 0)
            {
                var settingsRows = await SqlRowReader.Read(system, null, "SELECT " + string.Join(',', present.Select(k => $"[{k}]")) + " FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
                var companySettings = settingsRows.Single();
                // Only a setting that is exactly true enforces its field, so a null setting
                // enforces nothing.
                foreach (var key in present.Where(k => companySettings[k] is true && string.IsNullOrWhiteSpace(Text(required[k])))) throw new Allevik.Platform.Application.CardRuleException(required[key] + " şirket ayarlarına göre zorunludur.");
            }
        }
        // Clears the code when the flag is explicitly turned off, when neither the flag nor the
        // code is edited and the flag is not true, or when the effective code is blank. The four
        // fractions are zeroed only when the flag is explicitly false.
        if (changes.GetValueOrDefault("TevfikatVar") is false || !changes.ContainsKey("TevfikatVar") && !changes.ContainsKey("TevkifatKodu") && Value("TevfikatVar") is not true || string.IsNullOrWhiteSpace(Text("TevkifatKodu"))) { changes["TevkifatKodu"] = null; if (changes.GetValueOrDefault("TevfikatVar") is false) foreach (var k in new[] { "TevfikatAlisPay", "TevfikatAlisPayda", "TevfikatSatisPay", "TevfikatSatisPayda" }) changes[k] = 0m; }
        else if (changes.TryGetValue("TevkifatKodu", out var code) && !string.IsNullOrWhiteSpace(Convert.ToString(code)))
        {
            // A newly chosen code turns the flag on and copies its Pay and Payda to both purchase
            // and sales, except where the edit sets them.
            var rate = (await SqlRowReader.Read(c, t, "SELECT Pay,Payda FROM dbo.TevkifatKodlari WITH(HOLDLOCK) WHERE Kodu=@code", settings.CommandTimeoutSeconds, ct, ("@code", code))).Single();
            changes["TevfikatVar"] = true;
            foreach (var prefix in new[] { "TevfikatAlis", "TevfikatSatis" }) foreach (var part in new[] { "Pay", "Payda" }) if (!changes.ContainsKey(prefix + part)) changes[prefix + part] = rate[part];
        }
        // Runs after the defaults above, so it checks the fractions that will actually be saved.
        if (Value("TevfikatVar") is true) foreach (var prefix in new[] { "TevfikatAlis", "TevfikatSatis" }) Allevik.Platform.Application.MaterialCardEditing.ValidateWithholding(Convert.ToDecimal(Value(prefix + "Pay") ?? 0), Convert.ToDecimal(Value(prefix + "Payda") ?? 0));
    }
}

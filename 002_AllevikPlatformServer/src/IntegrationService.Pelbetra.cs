/*
 * Imports Pelbetra XML exports. Parameters live in the system database and are handled by
 * PelbetraParameters. Previews, execution and edits use a PelbetraStore on the company connection,
 * all under export contexts re-checked by PelbetraReauthorize. Reading a customer-list file (mode
 * 2) seals its customers into a protected ticket. A later invoice read (mode 0 or 1) can present
 * that ticket, and then supplies the matching customers to each preview, provided the ticket's
 * scope equals the current one.
 */
namespace Allevik.Platform.Server;

using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

internal sealed partial class IntegrationService
{
    private const string PelbetraProgram = "98-014-13";

    private System.Threading.Tasks.Task<IntegrationExportContext> PelbetraAuthority(string permission, System.Threading.CancellationToken ct)
        => FinancialExportAccess(PelbetraProgram, ct, permission);

    private PelbetraStore PelbetraStore(Microsoft.Data.SqlClient.SqlConnection db, IntegrationExportContext actor)
        => new(db, actor, databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.Pelbetra.v1"));

    /// <summary>
    /// Compares the Bank value of the original context with one freshly derived under the given
    /// permission.
    /// </summary>
    private async System.Threading.Tasks.Task PelbetraReauthorize(IntegrationExportContext actor, string permission, System.Threading.CancellationToken ct)
    {
        var expected = actor.Bank;
        var current = await PelbetraAuthority(permission, ct);
        OperationAuthorityScope.Demand(expected, current.Bank);
    }

    /// <summary>
    /// The company connection is created only so its database name can be read and given to the
    /// parameter store; it is never opened.
    /// </summary>
    private PelbetraParameters PelbetraParameterStore(Microsoft.Data.SqlClient.SqlConnection system, IntegrationExportContext actor)
    {
        using var local = formMenu.SirketBaglantisiOlustur();
        return new(system, actor, databaseSettings.CommandTimeoutSeconds, local.Database);
    }

    internal async System.Threading.Tasks.Task<object> PelbetraContext(System.Threading.CancellationToken ct)
    {
        var actor = await PelbetraAuthority("Oku", ct);
        // Parameters are stored in the system database, not in the company one.
        using var db = formMenu.SistemBaglantisiOlustur();
        await db.OpenAsync(ct);
        var canEdit = await identityService.CustomerPermission(formMenu.AktifKullanici!, "Duzenle", ct, PelbetraProgram);
        // canEdit decides whether Open returns the parameters in editable form.
        var parameters = await PelbetraParameterStore(db, actor).Open(canEdit, ct);
        // Mode ids are list positions: 0 and 1 are the two invoice modes, 2 is customer accounts,
        // and the list runs up to 6 for materials.
        return new
        {
            parameters,
            canEdit,
            create = await identityService.CustomerPermission(formMenu.AktifKullanici!, "Ekle", ct, PelbetraProgram),
            modes = new[] { "Satış Faturaları", "Toptan Satış İade Faturaları", "Cari Hesaplar", "Kredi Kartı Tahsilatları", "Nakit Tahsilatlar", "Çek / Senet Tahsilatları", "Malzemeler" }.Select((name,id)=>new{id,name})
        };
    }

    internal async System.Threading.Tasks.Task<object> PelbetraSaveParameters(PelbetraParameterSave input, System.Threading.CancellationToken ct)
    {
        var actor = await PelbetraAuthority("Duzenle", ct);
        using var db = formMenu.SistemBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = PelbetraParameterStore(db, actor);
        // The store calls the callback to re-check Duzenle before it saves.
        await store.Save(input, t => PelbetraReauthorize(actor, "Duzenle", t), ct);
        // Reopened with edit rights, since saving already required Duzenle.
        return await store.Open(true, ct);
    }

    internal async System.Threading.Tasks.Task<object> PelbetraSelectFile(PelbetraSelect input, System.Threading.CancellationToken ct)
    {
        await PelbetraAuthority("Oku", ct);
        // Null names, or any name that is null or longer than 4096 characters, are rejected. An
        // empty list passes and ends in "not found" below.
        if (input.Names?.Any(n=>n is null || n.Length>4096)!=false)throw new System.ArgumentException("Pelbetra dosya adları geçersiz.");
        var selected = Allevik.Platform.Application.PelbetraXmlImport.Select(input.Names,input.Mode,input.Directory);
        // A negative index means no name fits the mode and directory.
        if(selected<0)throw new System.ArgumentException("Bu aktarım türüne uygun XML dosyası bulunamadı.");
        return new{index=selected,name=input.Names[selected]};
    }

    internal async System.Threading.Tasks.Task<object> PelbetraReadFile(PelbetraRead input, System.Threading.CancellationToken ct)
    {
        // Options are validated before authority is derived.
        PelbetraParameters.Validate(input.Options);
        var actor = await PelbetraAuthority("Oku", ct);
        var file = input.File;
        // The limit is on the base64 length: 22,000,000 characters decode to at most 16.5 million
        // bytes.
        if (file is null || file.Name is null || file.Name.Length > 255 || !System.IO.Path.GetExtension(file.Name).Equals(".xml", System.StringComparison.OrdinalIgnoreCase) || file.Content is null || file.Content.Length > 22_000_000) throw new System.ArgumentException("En fazla16 MB Pelbetra XML dosyası seçin.");
        // Invalid base64 becomes an argument error instead of a FormatException.
        byte[] bytes; try { bytes = System.Convert.FromBase64String(file.Content); } catch (FormatException) { throw new System.ArgumentException("Pelbetra XML dosya içeriği geçersiz."); }
        var documents = Allevik.Platform.Application.PelbetraXmlImport.Documents(bytes, input.Mode);
        // Tickets are protected under a purpose specific to Pelbetra customers, so other
        // protectors cannot open them.
        var protector = dataProtection.CreateProtector("Allevik.Pelbetra.Customers.v1");
        var customers = Array.Empty<Allevik.Platform.Application.PelbetraCariSatir>();
        // Customers from a ticket are used only for invoice modes 0 and 1, and only when
        // CreateCustomers is set.
        if (input.Mode < 2 && input.Options.CreateCustomers && !string.IsNullOrEmpty(input.CustomerTicket))
        {
            PelbetraAuxiliary? supplied;
            try
            {
                // A ticket that cannot be unprotected or deserialized leads to a request to reload
                // the customer list.
                supplied = JsonSerializer.Deserialize<PelbetraAuxiliary>(protector.Unprotect(input.CustomerTicket));
            }
            catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or JsonException)
            {
                throw new Allevik.Platform.Application.CardRuleException("Cari XML listesini yeniden yükleyin.");
            }
            // A ticket made for another user or company scope is refused.
            if (supplied is null || supplied.Scope != actor.Actor.Scope) throw new Allevik.Platform.Application.CardRuleException("Cari XML listesinin kullanıcı/şirket kapsamı değişti. Yeniden yükleyin.");
            customers = supplied.Customers;
        }
        string? customerTicket = null;
        // In mode 2 the documents themselves are customers; they are sealed into a new ticket
        // together with the current scope.
        if (input.Mode == 2)
        {
            customers = documents.Select(d => d.Customer).ToArray();
            customerTicket = protector.Protect(JsonSerializer.Serialize(new PelbetraAuxiliary(actor.Actor.Scope, customers)));
        }
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var company = await IntegrationCompany(ct);
        var store = PelbetraStore(db, actor);
        var items = new List<object>();
        var errors = new List<string>();
        foreach (var document in documents)
        {
            // Each document is previewed with the first ticket customer whose LogoKodu equals the
            // invoice's CariKodu, or with none if there is no match.
            try { items.Add(await store.Preview(document, input.Options, customers.FirstOrDefault(c => c.LogoKodu == document.Invoice?.CariKodu), company, ct)); }
            catch (ErpAccessDeniedException) { errors.Add(document.Number + " · ERP eşlemelerinin erişim kapsamı dışında; kayıt listelenmedi."); }
            catch (Allevik.Platform.Application.CardRuleException exception) { errors.Add(document.Number + " · " + exception.Message); }
        }
        // One re-check after all previews.
        await PelbetraReauthorize(actor, "Oku", ct);
        // The ticket, if any, goes back to the client for the next invoice read.
        return new { items, errors, customerTicket,XmlName=file.Name, message = items.Count + " kayıt listelendi." };
    }

    internal async System.Threading.Tasks.Task<object> PelbetraEditNumber(PelbetraEdit input, System.Threading.CancellationToken ct)
    {
        var actor = await PelbetraAuthority("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await PelbetraStore(db, actor).Edit(input, await IntegrationCompany(ct), t => PelbetraReauthorize(actor, "Ekle", t), ct);
    }

    /// <summary>
    /// Both paths need Ekle and use the same re-check callback.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> PelbetraRun(PelbetraExecute input, bool refresh, System.Threading.CancellationToken ct)
    {
        var actor = await PelbetraAuthority("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var company = await IntegrationCompany(ct);
        return refresh
            ? await PelbetraStore(db, actor).Refresh(input, company, t => PelbetraReauthorize(actor, "Ekle", t), ct)
            : await PelbetraStore(db, actor).Execute(input, company, t => PelbetraReauthorize(actor, "Ekle", t), ct);
    }
}

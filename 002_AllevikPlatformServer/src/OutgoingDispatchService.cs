using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>A sales dispatch to send as e-dispatch, at the Version its review was read (empty: any).</summary>
internal sealed record DispatchSendInput(int Id, string Version = "");

/// <summary>Marks the dispatch's archived e-dispatch as sent to GİB (Sent) or not, at Version.</summary>
internal sealed record DispatchStatusInput(int Id, string Version, bool Sent);

/// <summary>Counts one more print of the dispatch at Version.</summary>
internal sealed record DispatchPrintInput(int Id, string Version);

/// <summary>Opens the dispatch print design (ReportsLayout Modul 3, Tur 3) in the browser designer for the dispatch.</summary>
internal sealed record DispatchDesignerInput(int Id, string Version);

/// <summary>Saves the design of the designer session Session.</summary>
internal sealed record OutgoingDesignerSaveInput(Guid Session);

/// <summary>
/// Outgoing e-dispatches (e-irsaliye) of sales dispatches: the UBL DespatchAdvice built from the
/// dispatch, its review, its view and PDF, the send through the e-invoice bridge (only with the
/// E-İrsaliye module licensed), the archive's sent state, the print count and the dispatch print
/// design. The dispatch is read through InvoiceEditorService, so every read checks the user's
/// right on the sales dispatch program and the dispatch's scope.
/// </summary>
internal sealed class OutgoingDispatchService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration,
    InvoiceEditorService dispatches, ErpElectronicModuleLicense license, IErpElectronicTransport transport)
{
    static readonly XNamespace Ubl = IncomingDispatchUbl.Namespace;
    static readonly XNamespace Cac = IncomingInvoiceUbl.Cac;
    static readonly XNamespace Cbc = IncomingInvoiceUbl.Cbc;

    internal sealed record Snapshot(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, Dictionary<string, object?> Customer,
        Dictionary<string, object?> Company, string Version);

    static string S(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";

    async Task<T> With<T>(int id, string version, Func<SqlConnection, SqlTransaction, Snapshot, Task<T>> action, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("İrsaliye seçin.");
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var (header, lines) = await dispatches.DispatchPrintRecord(c, t, "sales", id, ct);
        var snapshotVersion = AccountingVoucherStore.Version(new { header, lines });
        if (!string.IsNullOrEmpty(version) && version != snapshotVersion) throw new CardRuleException("İrsaliye değişti. Yeniden açın.", 409);
        var customer = (await SqlRowReader.Read(c, t, "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct,
            ("@id", header.GetValueOrDefault("CariId")), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new CardRuleException("İrsaliyenin carisi bulunamadı.", 409);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct,
            ("@id", menu.AktifSirket!.Id))).Single();
        var result = await action(c, t, new(header, lines, customer, company, snapshotVersion));
        await t.CommitAsync(ct);
        return result;
    }

    /// <summary>The ETTN of the dispatch: stored when it has one, else one fixed by company and dispatch id.</summary>
    static string Uuid(Snapshot snapshot) => S(snapshot.Header, "EIrsaliyeUUID") is { Length: > 0 } stored ? stored
        : new Guid(MD5.HashData(Encoding.UTF8.GetBytes(S(snapshot.Header, "SirketKodu") + ":" + S(snapshot.Header, "Id")))).ToString();

    static XElement Party(string name, string taxNumber, string title) => new(Cac + name, new XElement(Cac + "Party",
        new XElement(Cac + "PartyIdentification", new XElement(Cbc + "ID", new XAttribute("schemeID", taxNumber.Length == 11 ? "TCKN" : "VKN"), taxNumber)),
        new XElement(Cac + "PartyName", new XElement(Cbc + "Name", title))));

    /// <summary>The UBL-TR DespatchAdvice (TEMELIRSALIYE, SEVK) of the dispatch, one DespatchLine per line.</summary>
    internal static byte[] Build(Snapshot snapshot)
    {
        var date = snapshot.Header.GetValueOrDefault("Tarih") as DateTime? ?? throw new CardRuleException("İrsaliye tarihi yok.", 409);
        var customerTax = S(snapshot.Customer, "VergiNo") is { Length: > 0 } tax ? tax : S(snapshot.Customer, "TckNo");
        if (S(snapshot.Company, "VNo").Length == 0 || customerTax.Length == 0) throw new CardRuleException("Şirketin veya carinin vergi/TC kimlik numarası yok.", 409);
        var document = new XElement(Ubl + "DespatchAdvice", new XAttribute(XNamespace.Xmlns + "cac", Cac), new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
            new XElement(Cbc + "UBLVersionID", "2.1"), new XElement(Cbc + "CustomizationID", "TR1.2.1"), new XElement(Cbc + "ProfileID", "TEMELIRSALIYE"),
            new XElement(Cbc + "ID", S(snapshot.Header, "No")), new XElement(Cbc + "CopyIndicator", "false"), new XElement(Cbc + "UUID", Uuid(snapshot)),
            new XElement(Cbc + "IssueDate", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), new XElement(Cbc + "IssueTime", date.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
            new XElement(Cbc + "DespatchAdviceTypeCode", "SEVK"), new XElement(Cbc + "LineCountNumeric", snapshot.Lines.Count),
            Party("DespatchSupplierParty", S(snapshot.Company, "VNo"), S(snapshot.Company, "TicariUnvani") is { Length: > 0 } title ? title : S(snapshot.Company, "Adi")),
            Party("DeliveryCustomerParty", customerTax, S(snapshot.Customer, "Adi")),
            new XElement(Cac + "Shipment", new XElement(Cbc + "ID", "1"), new XElement(Cac + "Delivery", new XElement(Cac + "Despatch",
                new XElement(Cbc + "ActualDespatchDate", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))))),
            snapshot.Lines.Select((line, i) => new XElement(Cac + "DespatchLine", new XElement(Cbc + "ID", i + 1),
                new XElement(Cbc + "DeliveredQuantity", new XAttribute("unitCode", "C62"), Convert.ToDecimal(line.GetValueOrDefault("Miktar") ?? 0m).ToString(CultureInfo.InvariantCulture)),
                new XElement(Cac + "OrderLineReference", new XElement(Cbc + "LineID", i + 1)),
                new XElement(Cac + "Item", new XElement(Cbc + "Name", S(line, "MalzemeAdi")),
                    new XElement(Cac + "SellersItemIdentification", new XElement(Cbc + "ID", S(line, "MalzemeKodu")))))));
        using var stream = new MemoryStream();
        // Without a byte-order mark: the provider reads the text as it comes and refuses a leading BOM.
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            new XDocument(new XDeclaration("1.0", "UTF-8", null), document).Save(writer);
        return stream.ToArray();
    }

    internal Task<byte[]> Xml(DispatchSendInput input, CancellationToken ct) => With(input.Id, input.Version, (_, _, snapshot) => Task.FromResult(Build(snapshot)), ct);

    internal async Task<byte[]> Matbu(DispatchSendInput input, CancellationToken ct)
    {
        var (xml, number) = await With(input.Id, input.Version, (_, _, snapshot) => Task.FromResult((Build(snapshot), S(snapshot.Header, "No"))), ct);
        return await HtmlPdfRenderer.Render(DispatchElectronicViewer.Render(xml, number), configuration, ct);
    }

    /// <summary>What sending would send, and what stops it: the licence, an archive already sent, a customer that is no e-dispatch user.</summary>
    internal Task<object> Review(DispatchSendInput input, CancellationToken ct) => With<object>(input.Id, input.Version, async (c, t, snapshot) =>
    {
        var warnings = new List<string>();
        if (!license.Read().DespatchAdvice) warnings.Add("E-İrsaliye modülü lisanslı değil.");
        if (snapshot.Customer.GetValueOrDefault("EIrsaliye") is not true) warnings.Add("Cari e-irsaliye kullanıcısı olarak işaretli değil.");
        var sent = await SqlRowReader.Read(c, t, "SELECT TOP(1) Id FROM dbo.EIrsaliyeler WHERE SirketKodu=@company AND IrsaliyeNo=@no AND GibeGonderildi=1",
            settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@no", S(snapshot.Header, "No")));
        if (sent.Count > 0) warnings.Add("Bu irsaliye numarası e-irsaliye olarak gönderilmiş.");
        return new { id = input.Id, number = S(snapshot.Header, "No"), uuid = Uuid(snapshot), version = snapshot.Version, lines = snapshot.Lines.Count, warnings };
    }, ct);

    /// <summary>
    /// Sends the e-dispatch through the bridge and archives it as sent (dbo.EIrsaliyeler). Needs
    /// the E-İrsaliye module licence and a dispatch not sent before.
    /// </summary>
    internal Task<object> Send(DispatchSendInput input, CancellationToken ct) => With<object>(input.Id, input.Version, async (c, t, snapshot) =>
    {
        if (!license.Read().DespatchAdvice) throw new CardRuleException("E-İrsaliye modülü lisanslı değil; gönderim yapılamaz.", 403);
        var number = S(snapshot.Header, "No");
        if ((await SqlRowReader.Read(c, t, "SELECT TOP(1) Id FROM dbo.EIrsaliyeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND IrsaliyeNo=@no AND GibeGonderildi=1",
            settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@no", number))).Count > 0)
            throw new CardRuleException("Bu irsaliye numarası e-irsaliye olarak gönderilmiş.", 409);
        var xml = Build(snapshot);
        var uuid = Uuid(snapshot);
        var answer = await Deliver(snapshot, xml, ct);
        await SqlRecordWriter.Write(c, t, "EIrsaliyeler", "Id", 0, new()
        {
            ["SirketKodu"] = menu.SirketNo, ["IrsaliyeNo"] = number, ["UUID"] = uuid, ["Tarih"] = snapshot.Header.GetValueOrDefault("Tarih"),
            ["XmlUbl"] = xml, ["GibeGonderildi"] = true
        }, settings.CommandTimeoutSeconds, ct);
        return new { id = input.Id, number, uuid, answer };
    }, ct);

    /// <summary>
    /// Sends the DespatchAdvice xml through the bridge's sendDispatch. A refused send ends here with
    /// the bridge's own text, before anything is archived.
    /// </summary>
    internal async Task<JsonElement> Deliver(Snapshot snapshot, byte[] xml, CancellationToken ct)
    {
        var address = S(snapshot.Company, "EirsaliyePortalAdresi").Trim();
        address = ElectronicServiceAddresses.ForContract(address.Length > 0 ? address : ElectronicServiceAddresses.DefaultDispatch, ElectronicServiceAddresses.DefaultDispatch);
        var answer = await transport.Execute(new ElectronicBridgeInput
        {
            Operation = "sendDispatch", Provider = ElectronicBridgeTransport.Provider(snapshot.Company), Endpoint = address, InvoiceEndpoint = address,
            Username = S(snapshot.Company, "EntegratorKullaniciAdi"), Password = S(snapshot.Company, "EntegratorSifre"), Uuid = Uuid(snapshot), Number = S(snapshot.Header, "No"),
            Date = (snapshot.Header.GetValueOrDefault("Tarih") as DateTime?)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Content = Convert.ToBase64String(xml),
            // Guess: no file names the company's e-dispatch sender label; the customers' column name is used.
            Sender = S(snapshot.Company, "EIrsaliyeGbEtiketi"), Receiver = S(snapshot.Customer, "EIrsaliyePkEtiketi"), SenderTaxId = S(snapshot.Company, "VNo"),
            ReceiverTaxId = S(snapshot.Customer, "VergiNo") is { Length: > 0 } tax ? tax : S(snapshot.Customer, "TckNo")
        }, ct);
        if (answer.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True) return answer;
        throw new CardRuleException(answer.TryGetProperty("error", out var error) ? error.GetString() ?? "" : "E-irsaliye gönderilemedi.", 502);
    }

    /// <summary>Marks the archived e-dispatch of the dispatch as sent or not; a dispatch without an archive row is refused.</summary>
    internal Task<object> SetStatus(DispatchStatusInput input, CancellationToken ct) => With<object>(input.Id, input.Version, async (c, t, snapshot) =>
    {
        var rows = await SqlRowReader.Read(c, t, "UPDATE dbo.EIrsaliyeler SET GibeGonderildi=@sent OUTPUT INSERTED.Id WHERE SirketKodu=@company AND IrsaliyeNo=@no",
            settings.CommandTimeoutSeconds, ct, ("@sent", input.Sent), ("@company", menu.SirketNo), ("@no", S(snapshot.Header, "No")));
        if (rows.Count != 1) throw new CardRuleException("İrsaliyenin tek bir e-irsaliye arşivi bulunamadı.", 409);
        return new { id = input.Id, sent = input.Sent };
    }, ct);

    /// <summary>Counts a print of the dispatch; a count that would overflow throws.</summary>
    internal Task<object> Printed(DispatchPrintInput input, CancellationToken ct) => With<object>(input.Id, input.Version, async (c, t, snapshot) =>
    {
        var count = checked(Convert.ToInt32(snapshot.Header.GetValueOrDefault("YazdirlimaSayisi") ?? 0) + 1);
        await SqlRowReader.Read(c, t, "UPDATE dbo.MalzemeFisleri SET YazdirlimaSayisi=@count,YazdirmaZamani=@now WHERE Id=@id AND SirketKodu=@company; SELECT @count Count",
            settings.CommandTimeoutSeconds, ct, ("@count", count), ("@now", DateTime.Now), ("@id", input.Id), ("@company", menu.SirketNo));
        return new { printCount = count };
    }, ct);

    async Task<(Dictionary<string, object?> Layout, ErpIdentity User)> DesignLayout(int layoutId, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici?.Id ?? 0, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CustomerPermission(user, "Duzenle", ct, DispatchDocumentTypes.Program("sales"))) throw new ErpAccessDeniedException();
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var layout = (await SqlRowReader.Read(system, null, "SELECT TOP(1) ID,Report FROM dbo.ReportsLayout WHERE Modul=3 AND Tur=3 AND (@id=0 OR ID=@id) " +
            "AND (SirketNo=@company OR SirketNo IS NULL OR SirketNo=N'') ORDER BY CASE WHEN SirketNo=@company THEN 0 ELSE 1 END,ID", settings.CommandTimeoutSeconds, ct,
            ("@id", layoutId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new CardRuleException("İrsaliye dizaynı bulunamadı.", 404);
        return (layout, user);
    }

    /// <summary>Opens the company's dispatch print design for this dispatch in a designer session ("dispatch").</summary>
    internal async Task<object> Designer(DispatchDesignerInput input, WebReportDesignerHost host, CancellationToken ct)
    {
        var version = await With(input.Id, input.Version, (_, _, snapshot) => Task.FromResult(snapshot.Version), ct);
        var (layout, user) = await DesignLayout(0, ct);
        var session = await host.Create(user.Id, menu.AktifSirket!.Id, menu.SirketNo!, "dispatch", AccountingVoucherStore.Version(layout),
            layout.GetValueOrDefault("Report") as byte[] ?? [], new() { ["dispatch"] = input.Id, ["version"] = version }, ct, Convert.ToInt32(layout["ID"]));
        return new { id = session.Id, url = "/api/report-designer/" + session.Id + "/Default.aspx" };
    }

    /// <summary>A "dispatch" designer session of this user and company, whose design the user may still edit.</summary>
    internal async Task<WebReportDesignSession> DesignerScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        var (_, user) = await DesignLayout(session.LayoutId, ct);
        if (session.Kind != "dispatch" || session.UserId != user.Id || session.CompanyId != menu.AktifSirket!.Id || session.Company != menu.SirketNo)
            throw new ErpAccessDeniedException();
        return session;
    }

    /// <summary>Stores the session's applied design over the layout it opened, when the layout is unchanged since.</summary>
    internal Task<object> SaveDesigner(OutgoingDesignerSaveInput input, WebReportDesignerHost host, CancellationToken ct) => host.WithLayoutSaveLock(input.Session, async () =>
    {
        var session = await DesignerScope(input.Session, host, ct);
        var path = Path.Combine(session.Directory, "draft.repx");
        if (!File.Exists(path)) throw new CardRuleException("Önce tasarım değişikliğini uygulayın.", 409);
        var report = await File.ReadAllBytesAsync(path, ct);
        var (layout, _) = await DesignLayout(session.LayoutId, ct);
        if (AccountingVoucherStore.Version(layout) != session.Version) throw new CardRuleException("Dizayn başka bir oturumda değişti.", 409);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        await SqlRowReader.Read(system, null, "UPDATE dbo.ReportsLayout SET Report=@report WHERE ID=@id; SELECT @id Id", settings.CommandTimeoutSeconds, ct,
            ("@report", report), ("@id", session.LayoutId));
        layout["Report"] = report;
        var version = AccountingVoucherStore.Version(layout);
        host.UpdateVersion(input.Session, version);
        return (object)new { ok = true, version };
    }, ct);
}

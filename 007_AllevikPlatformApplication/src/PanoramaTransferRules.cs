namespace Allevik.Platform.Application;

/// <summary>
/// What one ERP record sends to Panorama: the entity class, the source's service version and one
/// field list per Panorama record (an invoice sends one per line).
/// </summary>
public sealed record PanoramaTransferDocument(string Entity, int Version, IReadOnlyList<IReadOnlyList<(PanoramaRemoteField Field, object? Value)>> Items);

public static class PanoramaTransferRules
{
    /// <summary>
    /// Builds the outgoing record for modes 11 and 17 (a bank or account movement, one collection)
    /// and 12 and 13 (a sales or sales-return invoice read by PanoramaStore, its lines under
    /// "Lines"). The Panorama customer, product and depot codes must be mapped; an unmapped one is
    /// refused. The Panorama field names follow the incoming FaturaGeneric fields; the collection's
    /// (Tutar, Plasiyerkod) are a guess, as the checkout does not list them.
    /// </summary>
    public static PanoramaTransferDocument Build(PanoramaQuery query, PanoramaRow parameter, PanoramaRow row)
    {
        var version = (int)parameter.Number("ServisVersiyonu");
        (PanoramaRemoteField, object?) F(string name, string type, object? value) => (new(name, type), value);
        if (query.Mode is 11 or 17)
        {
            // The movement's own salesperson mapping wins over the customer's.
            var salesperson = row.Text("PlasiyerKoduEsleme") is { Length: > 0 } own ? own : row.Text("CariPlasiyerKoduEsleme");
            var dealer = row.Text("BayiKodu");
            if (dealer == "") throw new CardRuleException($"{row.Text("CariKodu")} carisinin Panorama bayi kodu boş.", 409, null);
            return new("clsTahsilatGeneric", version, [[F("Distkod", "int", (int)parameter.Number("DistKodu")), F("Belgekod", "string", row.Text("No")),
                F("Islemtarihi", "dateTime", row.GetValueOrDefault("Tarih")), F("MusteriKod", "string", dealer), F("Plasiyerkod", "string", salesperson),
                F("Tutar", "decimal", row.Number("Tutar")), F("Aciklama", "string", row.Text("Aciklama"))]]);
        }
        if (query.Mode is not (12 or 13)) throw new ArgumentException("Panorama aktarım modu geçersiz.");
        var customer = row.Text("PanoramaReturnCustomerCode");
        if (customer == "") throw new CardRuleException($"{row.Text("CariKodu")} carisinin Panorama kodu (istasyon kodu) boş.", 409, null);
        var depot = row.Text("PanoramaDepotIntegrationCode");
        if (depot == "") throw new CardRuleException($"{parameter.Text("DepoKodu")} ambarının entegrasyon kodu boş.", 409, null);
        // The Panorama invoice type is the one the incoming side reads as this ERP type (8 → 0,
        // 3 → 2, 9 → 5); any other sales type goes as 0.
        var type = new[] { 0, 2, 5 }.FirstOrDefault(t => PanoramaIncomingRules.InvoiceType(t) == (int)row.Number("Turu"));
        var items = new List<IReadOnlyList<(PanoramaRemoteField, object?)>>();
        foreach (var line in (IEnumerable<PanoramaRow>)row["Lines"]!)
        {
            var product = line.Text("PanoramaReturnProductCode");
            if (product == "") throw new CardRuleException($"{line.Text("MalzemeKodu")} malzemesinin Panorama ürün kodu boş.", 409, null);
            List<(PanoramaRemoteField, object?)> item = [F("Distkod", "int", (int)parameter.Number("DistKodu")), F("Belgekod", "string", row.Text("No")),
                F("Islemtarihi", "dateTime", row.GetValueOrDefault("Tarih")), F("Tur", "int", type), F("DepoKod", "string", depot), F("MusteriKod", "string", customer),
                F("Urunkod", "string", product), F("Urunbirim", "string", line.Text("Brm") is { Length: > 0 } unit ? unit : line.Text("MalzemeBirim")),
                F("Cevrim", "decimal", line.Number("BrmCarpani")), F("Birimsira", "int", (int)line.Number("BrmSira")), F("Miktar", "decimal", line.Number("Miktar")),
                F("Birimfiyat", "decimal", line.Number("BrmFiyati")), F("Detaykdvoran", "decimal", line.Number("KdvOran")), F("Nettutar", "decimal", line.Number("Net")),
                F("Aciklama", "string", line.Text("Aciklama"))];
            for (var i = 1; i <= 6; i++) item.Add(F("Iskyuzde" + i, "decimal", line.Number("Isk" + i)));
            items.Add(item);
        }
        return new("clsFaturaGeneric", version, items);
    }
}

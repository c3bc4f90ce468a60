/*
 * Turns a Dalbera Excel table into typed rows grouped by source number and date, with the unit,
 * code and money rules they use. Groups reads each row by alias, normalizes customer identity and
 * location, and runs Prepare, recording arithmetic failure as a row error. Prepare fills missing
 * amounts; Finish takes prepared money and a material VAT to settle the VAT rate and a
 * VAT-exclusive price.
 */
using System.Data;
using System.Globalization;
namespace Allevik.Platform.Application;

/// <summary>Turkish Excel semantics for the Dalbera profile.</summary>
public static class DalberaExcelRules {
    /// <summary>
    /// Turkish casing makes "brim" uppercase to the dotted "BRİM" that UnitLabel checks.
    /// </summary>
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public static string SeriesNumber(string? prefix, int last, int length) {
        prefix ??= "";
        // Prefix "AB", last 41, length 6 gives "AB0042"; checked makes a last of int.MaxValue
        // throw OverflowException.
        return prefix + checked(last + 1).ToString(CultureInfo.InvariantCulture).PadLeft(length - prefix.Length, '0');
    }
    
    
    public static Dictionary<string, object?> MaterialUnits(IReadOnlyDictionary<string, object?> material) {
        var units = DalberaRules.MaterialUnits(material);
        for (var index = 1; index <= 4; index++)
            units["Brm" + index] = (Convert.ToString(material.GetValueOrDefault("Brm" + index), CultureInfo.InvariantCulture) ?? "").Trim();
        return units;
    }

    public static InvoiceUnit Unit(IReadOnlyDictionary<string, object?> material, string? value) {
        var units = MaterialUnits(material);
        if (string.IsNullOrWhiteSpace(value))
            return InvoiceUnits.Resolve(units, new(0, 1, "", 1m, 0m, 0m, Array.Empty<decimal>(), "", 1, null, null, null, null));
        var wanted = value.Trim().ToUpperInvariant(); var selected = 1;
        for (var index = 1; index <= 4; index++) {
            var candidate = ((string?)units["Brm" + index])!.ToUpperInvariant();
            // The first non-empty slot that matches wins, with KL and KOL counting as one: " kol "
            // matches Brm2 = "KL" and selects 2; no match keeps slot 1.
            if (candidate != "" && (candidate == wanted || (candidate == "KL" && wanted == "KOL") || (candidate == "KOL" && wanted == "KL"))) { selected = index; break; }
        }
        return InvoiceUnits.Resolve(units, new(0, 1, (string?)units["Brm" + selected], 1m, 0m, 0m, Array.Empty<decimal>(), "", selected, null, null, null, null));
    }
    /// <summary>
    /// "M100 - Vida" gives "M100"; text without a dash is returned untrimmed.
    /// </summary>
    public static string Code(string value) => value.Contains('-') ? value.Split('-')[0].Trim() : value;
    public static string UnitLabel(string value) {
        var normalized = value.ToUpper(Turkish);
        return normalized.Contains("BRİM", StringComparison.Ordinal) || normalized == "KOL" ? "KL" : value;
    }

    /// <summary>No scripts: Excel text becomes separated source tables, or declared columns,
    /// then one source/date group.</summary>
    public static DalberaExcelGroup[] Groups(DalberaExcelTable input, DalberaExcelOptions options, DateTime today) {
        // The table is disposed on return, so only typed records leave Groups.
        using var table = input.ToTable();
        var cells = new DalberaExcelCells(table);
        var rows = new List<DalberaExcelRow>();

        foreach (DataRow row in table.Rows) {
            string V(string key) => cells.GetCellValue(row, DalberaExcelAliases.Transfer[key]);
            decimal N(string key) => cells.GetDecimalValue(row, DalberaExcelAliases.Transfer[key]);
            var index = rows.Count + 1;
            var source = V("excelBelgeNo");
            var parsedDate = cells.GetDateValue(row, DalberaExcelAliases.Transfer["tarih"]);
            // options.Today forces today; otherwise a missing date becomes today and DefaultedDate
            // marks it.
            var date = (options.Today ? today : parsedDate ?? today).Date;
            var tax = V("vergiNo"); var taxDigits = DalberaExcelCells.NormalizeIdentityNumber(tax);
            var tck = DalberaExcelCells.NormalizeIdentityNumber(V("tckNo"));
            // A TCK candidate wins only if the tax number is not a 10-digit VKN; the tax fields
            // are then cleared.
            bool tckCandidate = DalberaExcelCells.IsTckNoCandidate(tck), taxVkn = taxDigits.Length == 10, tckDone = tckCandidate && !taxVkn;
            if (!tckCandidate) tck = "";
            if (tckDone) { tax = ""; taxDigits = ""; }
            var city = V("cariSehir"); var district = V("cariIlce");
            if (district.Contains('/')) {
                var parts = district.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // "Kadıköy/İstanbul" gives district "Kadıköy" and, only when city is blank, city
                // "İstanbul".
                if (parts.Length > 0) district = parts[0].Trim(); if (string.IsNullOrWhiteSpace(city) && parts.Length > 1) city = parts[1].Trim();
            }
            var customer = new DalberaExcelCustomer(
                Code(V("cariKodu")), V("cariHesapAciklama"), tax, taxDigits, tck, V("vergiDairesi"),
                city, district, V("cariAdres"), V("sahisYetkiliAdiSoyadi"), tckDone, taxVkn);
            // A zero or negative first quantity falls back to the second quantity column.
            var quantity = N("miktar"); if (quantity <= 0) quantity = N("miktar2");
            var money = new DalberaExcelMoney(
                quantity, N("fiyat"), N("genelTutar"), N("kdvTutar"), N("brutAlacak"),
                N("iskontoTutar"), N("netAlacak"), N("kdvOraniExcel"), N("isk1Excel"),
                cells.FindMatchedColumnName(DalberaExcelAliases.Transfer["fiyatKolonAdi"]));
            var error = "";
            // Arithmetic failure keeps the raw money and flags the row instead of stopping the
            // import.
            try { money = Prepare(money); }
            catch (ArithmeticException) { error = "Satır hesabı ERP sayısal aralığını aşıyor veya hesaplanamıyor."; }
            var description = V("aciklama");
            if (string.IsNullOrWhiteSpace(description) && !string.IsNullOrWhiteSpace(customer.Name)) description = customer.Name.Trim();
            rows.Add(new(
                index, source, V("bn"), V("fn"), date, !options.Today && parsedDate is null, customer,
                Code(V("malzemeKodu")), V("malzemeAdi"), V("Brm1"), UnitLabel(V("excelBirim")),
                money, description, V("depoKoduExcel"), V("personelKodu"), V("personelAdi"), error));
        }

        // Blank-source rows each get their own "__ROW__n" group; others group by uppercased source
        // and date, so one number on two days splits. Groups follow the index of their first row.
        return rows
            .GroupBy(row => string.IsNullOrWhiteSpace(row.SourceNumber)
                ? "__ROW__" + row.Index.ToString(CultureInfo.InvariantCulture)
                : row.SourceNumber.ToUpperInvariant() + "|" + row.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .OrderBy(g => g.Min(r => r.Index)).Select(g => new DalberaExcelGroup(g.Key, [.. g])).ToArray();
    }

    /// <summary>Resolve Excel money fields; callers pass the prepared money through <see cref="Finish"/>.</summary>
    public static DalberaExcelMoney Prepare(DalberaExcelMoney input) {
        var discountRate = 0m; var discount = input.Discount; var net = input.Net; var total = input.Total; var tax = input.Tax; var price = input.Price; var priceFromGross = false;
        // Discount 10 on gross 200 gives rate 5; without gross, net plus discount is the base.
        if (discount > 0 && input.Gross > 0) discountRate = discount / input.Gross * 100m;
        else if (discount > 0 && net + discount > 0) discountRate = discount / (net + discount) * 100m;
        discountRate = Math.Clamp(discountRate, 0m, 100m);
        if (input.ExcelDiscount > 0 && input.ExcelDiscount <= 100m) discountRate = input.ExcelDiscount;
        // Only zero amounts are filled, in order net, discount, total, tax, each from the two
        // amounts already known.
        if (net == 0 && input.Gross > 0) net = Math.Max(0m, input.Gross - discount);
        if (discount == 0 && input.Gross > 0 && net > 0) discount = Math.Max(0m, input.Gross - net);
        if (total == 0 && net > 0 && tax > 0) total = net + tax;
        if (tax == 0 && total > 0 && net > 0) tax = Math.Max(0m, total - net);

        // Gross, or net plus discount, over quantity sets PriceFromGross (net 90, discount 10,
        // quantity 4 gives 25); otherwise net over quantity is used only without a discount rate,
        // then total over quantity.
        if (price == 0) {
            var gross = input.Gross;
            if (gross == 0 && net > 0 && discount > 0) gross = net + discount;
            if (gross > 0 && input.Quantity > 0) { price = gross / input.Quantity; priceFromGross = true; }
            else {
                if (net > 0 && input.Quantity > 0 && discountRate == 0) price = net / input.Quantity;
                if (price == 0 && total > 0 && input.Quantity > 0) price = total / input.Quantity;
            }
        }
        return input with {
            Price = price, Total = total, Tax = tax, Discount = discount, Net = net,
            PriceFromGross = priceFromGross, DiscountRate = discountRate
        };
    }

    public static DalberaExcelLineMoney Finish(DalberaExcelMoney input, decimal materialVat) {
        var vat = materialVat;
        // Rate source order: an Excel rate in (0, 100], then tax over net, then tax over total
        // minus tax, else the material VAT.
        if (input.ExcelVat > 0 && input.ExcelVat <= 100m) vat = Math.Round(input.ExcelVat, 2);
        else if (input.Net > 0 && input.Tax > 0) vat = Math.Round(input.Tax / input.Net * 100m, 2);
        else if (input.Total > 0 && input.Tax > 0 && input.Total - input.Tax > 0) vat = Math.Round(input.Tax / (input.Total - input.Tax) * 100m, 2);
        // Snaps near-standard rates: tax 19.9 on net 100 gives 19.9, then 20; below 0.5 becomes 0;
        // other rates stay.
        if (vat is >= 19m and <= 21m) vat = 20m; else if (vat is >= 9m and <= 11m) vat = 10m; else if (vat is >= .5m and <= 1.5m) vat = 1m; else if (vat < .5m) vat = 0m;
        var price = input.Price;
        // Gross-derived prices stay. A column name with "dahil" marks the price VAT-inclusive, one
        // with "hari" exclusive; with neither, a price within 0.05 of total over quantity counts
        // as inclusive.
        if (!input.PriceFromGross && price > 0 && vat > 0) {
            var column = input.PriceColumn.ToLowerInvariant();
            var gross = column.Contains("dahil", StringComparison.Ordinal);
            var net = column.Contains("hari", StringComparison.Ordinal) || column.Contains("haric", StringComparison.Ordinal) || column.Contains("hariç", StringComparison.Ordinal);
            if (!gross && !net && input.Total > 0 && input.Quantity > 0 && Math.Abs(input.Total / input.Quantity - price) <= .05m) gross = true;
            if (gross) {
                var factor = 1m + vat / 100m;
                // Price 120 at 20 percent VAT gives 100.
                if (factor > 0) price = Math.Round(price / factor, 6);
            }
        }
        // The money totals are not carried into the line.
        return new(input.Quantity, price, vat, input.DiscountRate);
    }
}

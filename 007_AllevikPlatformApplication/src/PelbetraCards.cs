/*
 * Builds the column dictionaries for customer, material and barcode records from imported source
 * data. Customer takes its code from PelbetraRules.CustomerCode and files the tax number according
 * to its length. Material first fills unit slots 1 to 4 with zero weights and factors of 1, then
 * overwrites them from the first four source units. Barcodes covers the same four units, so its
 * BirimSira matches the Brm slot that Material used.
 */
namespace Allevik.Platform.Application;

public static class PelbetraCards
{
    public static Dictionary<string, object?> Customer(
        string logoCode,
        string name,
        PelbetraCariSatir? source,
        int salesperson,
        PelbetraOptions options,
        string company)
    {
        // Prefix "M" and code "123" give "M123"; a blank code gives "", which also becomes the
        // name when name is blank.
        var logo = PelbetraRules.CustomerCode(options.AccountPrefix, logoCode);
        var row = new Dictionary<string, object?>
        {
            ["Kodu"] = logo,
            ["Adi"] = string.IsNullOrWhiteSpace(name) ? logo : name,
            ["Ilgili"] = "Pelbetra aktarım",
            ["SirketKodu"] = company,
            ["Turu"] = 1,
            ["Aktif"] = true,
            ["Efatura"] = false,
            ["VergiNo"] = null,
            ["TckNo"] = null,
            ["Adres"] = source?.Adres ?? "",
            ["Il"] = source?.Il ?? "",
            ["Ilce"] = source?.Ilce ?? "",
            ["VergiDaire"] = source?.VergiDaire ?? "",
            ["Ozelkod1"] = logoCode,
            ["PlasiyerId"] = salesperson,
            ["DevirId"] = 0,
            ["MuhasebeKodu"] = string.IsNullOrWhiteSpace(options.AccountPrefix) ? logo : options.AccountPrefix.Trim() + logoCode
        };
        // Eleven characters go to TckNo with SirketTuru 0; anything else, even "" when source is
        // null, goes to VergiNo, with SirketTuru 1 only at ten characters.
        var tax = (source?.VergiNo ?? "").Trim();
        if (tax.Length == 11)
        {
            row["TckNo"] = tax;
            row["SirketTuru"] = 0;
        }
        else
        {
            row["VergiNo"] = tax;
            row["SirketTuru"] = tax.Length == 10 ? 1 : 0;
        }

        return row;
    }

    public static Dictionary<string, object?> Material(PelbetraUrun source, string company)
    {
        var row = new Dictionary<string, object?>
        {
            ["Kodu"] = source.Kodu,
            ["Adi"] = string.IsNullOrWhiteSpace(source.Adi) ? source.Kodu : source.Adi,
            ["UreticiKodu"] = source.Kodu,
            ["SirketKodu"] = company,
            ["Turu"] = 0,
            ["Aktif"] = true,
            ["Kdv"] = source.Kdv,
            ["AlisKdv"] = source.Kdv,
            ["Ozelkod1"] = "Pelbetra",
            ["AltKategorikodu"] = "",
            ["EticaretBarkod1"] = source.Barkod ?? "",
            ["DevirId"] = 0,
            ["Brm1"] = ""
        };
        // The defaults make every slot's keys exist even when there are fewer source units; Brm1
        // never gets Carpan or Bolen.
        for (var unit = 1; unit <= 4; unit++)
        {
            foreach (var col in new[] { "BrutKg", "Hacim", "NetKg" })
            {
                row[$"Brm{unit}{col}"] = 0m;
            }

            if (unit > 1)
            {
                row["Brm" + unit] = "";
                row[$"Brm{unit}Carpan"] = 1m;
                row[$"Brm{unit}Bolen"] = 1m;
            }
        }

        // Carpan takes Conv2 and Bolen takes Conv1, each falling back to 1 when not positive;
        // units past the fourth are dropped.
        for (var i = 0; i < (source.Birimler?.Count ?? 0) && i < 4; i++)
        {
            var unit = source.Birimler![i];
            row["Brm" + (i + 1)] = string.IsNullOrWhiteSpace(unit.BirimKodu) ? "" : unit.BirimKodu.Trim();
            if (i > 0)
            {
                row[$"Brm{i + 1}Carpan"] = unit.Conv2 > 0 ? unit.Conv2 : 1m;
                row[$"Brm{i + 1}Bolen"] = unit.Conv1 > 0 ? unit.Conv1 : 1m;
            }
        }

        return row;
    }

    /// <summary>
    /// Indexes are taken before filtering, so a blank second barcode still leaves the third unit at
    /// BirimSira 3.
    /// </summary>
    public static Dictionary<string, object?>[] Barcodes(PelbetraUrun source, int material, string company) =>
        (source.Birimler ?? [])
            .Take(4).Select((unit, index) => new { unit, index })
            .Where(p => !string.IsNullOrWhiteSpace(p.unit.Barkod))
            .Select(p => new Dictionary<string, object?>
            {
                ["MalzemeId"] = material,
                ["SirketKodu"] = company,
                ["Barkod"] = p.unit.Barkod!.Trim(),
                ["BirimSira"] = p.index + 1,
                ["Fiyat"] = 0m,
                ["Oncelik"] = p.index + 1
            })
            .ToArray();
}

/*
 * Validates customer menu report filters and builds guide filters from them. Validate throws
 * ArgumentException at the first failing rule, covering value ranges, list sizes and batch
 * selections, then rejects filters the chosen mode does not use. Guide only copies fields.
 */
namespace Allevik.Platform.Application;

public static class CustomerMenuReportRules
{
    /// <summary>
    /// Its keys also serve as the list of accepted modes in Validate.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Programs = new Dictionary<string, string>
    {
        ["movements"] = "4-3-12", ["dashboard"] = "4-3-14", ["analysis"] = "4-3-16", ["valor"] = "4-3-19",
        ["balances"] = "4-3-2", ["project-customer"] = "4-3-20", ["customer-project"] = "4-3-21",
        ["performance"] = "4-3-22", ["batch"] = "4-3-25", ["aging-detail"] = "4-3-27", ["aging-summary"] = "4-3-28",
        ["salesperson-day"] = "4-3-30", ["detailed"] = "4-3-31", ["reconciliation"] = "4-3-6", ["babs"] = "4-3-7"
    };

    public static void Validate(CustomerMenuReportFilter f)
    {
        // A group customer id is allowed only for aging-detail and only when no single customer is
        // chosen.
        if (f.GroupCustomerId < 0 || (f.GroupCustomerId > 0 && (f.Mode != "aging-detail" || f.CustomerId > 0)))
            throw new ArgumentException("Cari grup detayı seçimi geçersiz.");
        if (f.SalespersonSource is not ("card" or "movement")
            || f.AccountState is not ("all" or "debit" or "credit" or "nonzero" or "zero"))
            throw new ArgumentException("Cari rapor hesap veya temsilci seçimi geçersiz.");
        // Batch statements need a selection kind with its own input: customers needs 1 to 100
        // positive ids, salesperson exactly one entry (a null list fails the pattern), and tax or
        // identity a non-blank TaxId.
        if (f.Mode == "batch" && ((f.Selection is not ("customers" or "tax" or "identity" or "salesperson"))
                || f.OutputCustomerId < 0 || f.CustomerIds?.Length > 100
                || f.CustomerIds?.Any(i => i <= 0) == true
                || (f.Selection == "customers" && f.CustomerIds is not { Length: > 0 })
                || (f.Selection == "salesperson" && f.Salespeople is not [_])
                || ((f.Selection is "tax" or "identity") && string.IsNullOrWhiteSpace(f.TaxId))))
            throw new ArgumentException("Toplu ekstre için geçerli cari, vergi kimliği veya Satış Tems(Plasiyer) seçin.");
        if (!Programs.ContainsKey(f.Mode) || f.Status is not ("all" or "active" or "inactive")
            || f.Visibility is not ("all" or "normal" or "hidden") || f.Sort is not ("date" or "due")
            || f.CustomerId < 0 || f.ProjectId < 0)
            throw new ArgumentException("Cari rapor modu veya kapsamı geçersiz.");
        // From and To must fall between years 1753 and 9998, with From not after To.
        if (f.From.Year < 1753 || f.To.Year > 9998 || f.From > f.To)
            throw new ArgumentException("Geçerli rapor tarih aralığı seçin.");

        // These three texts must be non-null even when the mode does not use them, and at most 100
        // characters long.
        foreach (var text in new[] { f.CodeFrom, f.CodeTo, f.TaxId })
            if (text is null || text.Length > 100) throw new ArgumentException("Cari kodu ve vergi kimliği en fazla 100 karakter olabilir.");
        // Null lists pass, and any other list may hold at most 500 entries, each non-null and up
        // to 200 characters.
        foreach (var codes in new[] { f.Departments, f.Groups, f.Subgroups, f.Special1, f.Special2, f.Special3, f.Special4, f.Special5 })
            if (codes?.Length > 500 || (codes?.Any(s => s is null || s.Length > 200) ?? false))
                throw new ArgumentException("Cari rapor seçim kapsamı geçersiz.");
        // Id lists follow the same rule: null passes, otherwise at most 500 non-negative values.
        foreach (var values in new[] { f.Salespeople, f.Usages, f.Sectors, f.RouteDays, f.Currencies, f.MovementProjects })
            if (values?.Length > 500 || (values?.Any(i => i < 0) ?? false))
                throw new ArgumentException("Cari rapor seçim kapsamı geçersiz.");

        if (f.Mode == "babs")
        {
            if (f.Year is < 1753 or > 9998 || f.Month is < 1 or > 12 || f.Minimum < decimal.Zero)
                throw new ArgumentException("BA/BS için geçerli yıl, ay ve alt limit seçin.");
        }
        // Year and Month must stay 0 outside babs, Minimum must stay 0 outside babs and
        // aging-summary, and IncludeUnmoved must be false outside movements.
        if ((f.Mode != "babs" && (f.Year != 0 || f.Month != 0))
                 || (f.Mode is not ("babs" or "aging-summary") && f.Minimum != decimal.Zero)
                 || (f.Mode != "movements" && f.IncludeUnmoved))
            throw new ArgumentException("Bu raporda uygulanmayan filtre gönderildi.");
    }

    /// <summary>
    /// Builds the guide filter from the mode, the given id, the dates, visibility, departments and
    /// the babs and movements options, with no checks of its own.
    /// </summary>
    public static CustomerGuideReportFilter Guide(CustomerMenuReportFilter f, int id)
        => new(f.Mode, id, f.From, f.To, f.Visibility, f.Departments, f.Year, f.Month, f.Minimum, f.IncludeUnmoved);
}

/*
 * Computes ERP unit prices for materials under one company code from price list rows, customer
 * price contracts, material card prices and exchange rates, all read by SQL. Each entry point
 * first checks that the material, customer and company rows carry the configured company code. It
 * then calls ReadCatalog for the dated price list row and falls back to the ErpPricingRules fixed
 * prices when nothing matches. Foreign-currency rows are converted through Rate, which resolves
 * the currency and reads its buying or selling rate for the date. Queries share one connection
 * and, unless a caller passes its own transaction, the one given to the constructor.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
/// <summary>Python'daki kart/fiyat/kur kurallarının sorgu metinlerini ve parametreli uygulamasını bire bir taşıyan ERP çekirdeği.</summary>
internal sealed class ErpPricingService
{
    /// <summary>
    /// Shared by every query this class runs; the class never opens or closes it.
    /// </summary>
    private SqlConnection connection;
    /// <summary>
    /// Every input row is compared to this code and every query filters by it; Quote rejects a
    /// blank one.
    /// </summary>
    private string companyCode;
    /// <summary>
    /// Timeout value handed to SqlRowReader.Read and DocumentCurrencyDefaults.Read.
    /// </summary>
    private int timeout;
    /// <summary>
    /// Fallback transaction: Rows uses it whenever a caller passes none of its own.
    /// </summary>
    private SqlTransaction? pricingTransaction;
    public ErpPricingService(SqlConnection connection, string companyCode, int timeout, SqlTransaction? pricingTransaction = null)
    {
        this.connection = connection;
this.companyCode = companyCode;
this.timeout = timeout;
this.pricingTransaction = pricingTransaction;
    }
    /// <summary>
    /// Reads a column as a decimal with the invariant culture, giving 0 when the key is absent,
    /// null or DBNull, so missing prices and ids (ids are cast to int) become 0 instead of
    /// throwing.
    /// </summary>
    private static decimal N(Dictionary<string, object?> row, string key)
    => row.GetValueOrDefault(key) is not null and not DBNull ? Convert.ToDecimal(row[key], CultureInfo.InvariantCulture) : 0m;
    /// <summary>
    /// Reads a column as text, giving an empty string when the key is absent or null; the
    /// company-code checks compare these strings exactly.
    /// </summary>
    private static string S(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// A null transaction falls back to pricingTransaction, so passing null here still runs inside
    /// the constructor's transaction when one was given.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction? transaction, string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(c, transaction ?? pricingTransaction, sql, timeout, ct, args);
    /// <summary>
    /// Shorthand for ReadCatalog with variant 0, the constructor transaction and no currency
    /// filter.
    /// </summary>
    private async Task<Dictionary<string, object?>?> Catalog(string kind, int materialId, Dictionary<string, object?>? customer, DateTime date, bool emptyPayment, CancellationToken ct, bool strict = false)
        => await ReadCatalog(kind, materialId, customer, date, emptyPayment, ct, strict);
    /// <summary>
    /// Returns the best active dbo.Fiyatlar row for a material, kind, date and customer, or null
    /// when none matches; kind "sales" selects Turu 0 and any other kind Turu 1. Strict mode reads
    /// two rows so it can detect conflicting entries of equal priority. A positive variant that
    /// finds nothing is retried once with variant 0.
    /// </summary>
    private async Task<Dictionary<string, object?>?> ReadCatalog(string kind, int materialId, Dictionary<string, object?>? customer, DateTime date, bool emptyPayment, CancellationToken ct, bool strict = false, int variant = 0, SqlTransaction? transaction = null, int? currencyType = null)
    {
        // The five fixed parameters come first, so the match parameters named from args.Count
        // below start at @match5.
        var args = new List<(string, object?)>
        {
            ("@material", materialId), ("@company", companyCode), ("@date", date), ("@type", kind == "sales" ? 0 : 1), ("@variant", variant)
        };
        // emptyPayment restricts the search to rows whose payment code is null or empty.
        string weight = emptyPayment ? " AND (OdemeKodu IS NULL OR OdemeKodu=N'')" : "";
        // Each pair is a customer-pattern column of the price row and the customer dictionary key
        // tested against it.
        foreach (var item in new[]
        {
            ("CariKodu", "Kodu"), ("CariGrupKodu", "GrupKodu"), ("CariAltGrupKodu", "AltGrupKodu"),
            ("CariOzelKod1", "Ozelkod1"), ("CariOzelKod2", "Ozelkod2"), ("CariOzelKod3", "Ozelkod3"),
            ("CariOzelKod4", "Ozelkod4"), ("CariOzelKod5", "Ozelkod5")
        })
        {
            // Names follow the list length, giving @match5 through @match12 for the eight pairs.
            string name = $"@match{args.Count}";
            // Without a customer, every pattern is tested against an empty string.
            args.Add((name, customer is null ? "" : S(customer, item.Item2)));
            // The stored column acts as the pattern, with '*' turned into the SQL wildcard '%'. A
            // row holding '*' therefore matches any value, including the empty one used when there
            // is no customer. A NULL column makes LIKE unknown, which drops the row.
            weight += $" AND {name} LIKE REPLACE({item.Item1},'*','%')";
        }
        // Restricts the search to one currency type; callers pass 1 to accept local-currency rows
        // only.
        if (currencyType.HasValue)
        {
            args.Add(("@currency", currencyType.Value));
            weight += " AND DovizTuru=@currency";
        }
        // Rows must be active and inside the inclusive start and end dates. A positive variant
        // must match exactly; variant 0 accepts rows stored with 0 or NULL. The first row after
        // sorting the three customer columns descending, then by highest ID, is the one used.
        // Strict mode also keeps the runner-up for the check below.
        var rows = await Rows(connection, transaction, $"SELECT TOP({(strict ? 2 : 1)}) * FROM dbo.Fiyatlar WHERE Turu=@type AND SirketKodu=@company AND MalzemeId=@material AND Aktif=1 AND ((@variant>0 AND VaryantTablosuId=@variant) OR (@variant=0 AND (VaryantTablosuId=0 OR VaryantTablosuId IS NULL))) AND BaslangicTarihi<=@date AND BitisTarihi>=@date{weight} ORDER BY CariKodu DESC,CariAltGrupKodu DESC,CariGrupKodu DESC,ID DESC", ct, [.. args]);
        // Only a tie on all three customer columns counts as equal priority. Identical price and
        // currency in both rows are accepted; a difference in either throws.
        if (strict && rows.Count == 2 && new[] { "CariKodu", "CariAltGrupKodu", "CariGrupKodu" }.All(key => S(rows[0], key) == S(rows[1], key))
            && (N(rows[0], "Fiyat") != N(rows[1], "Fiyat") || N(rows[0], "DovizTuru") != N(rows[1], "DovizTuru")))
            throw new CardRuleException("Aynı öncelikte farklı fiyat kayıtları var; fiyat tanımlarını kontrol edin.");
        // Example: variant 7 with no row repeats the same search with variant 0; a variant-0
        // search that finds nothing returns null.
        return rows.FirstOrDefault() ?? (variant > 0 ? await ReadCatalog(kind, materialId, customer, date, emptyPayment, ct, strict, 0, transaction, currencyType) : null);
    }
    /// <summary>
    /// Builds a full quote for a document line or a material label. It validates the context, then
    /// tries the Return card price, a customer sales contract, the dated price list and finally the
    /// fixed card prices. The raw amount is converted to local currency using the company's invoice
    /// rate type. The quote records the source text, currency, raw amount, rate and rate date.
    /// </summary>
    internal async Task<ErpPriceQuote> Quote(Dictionary<string, object?> material, Dictionary<string, object?>? customer, Dictionary<string, object?> company, string kind, DateTime date, decimal factor, int scale, CancellationToken ct, ErpPricePurpose purpose = ErpPricePurpose.DocumentLine, int variant = 0)
    {
        // Label mode prices a sales label without customer or quantity factor, so any other kind,
        // any customer and any factor other than 1 are rejected.
        bool materialLabel = purpose == ErpPricePurpose.MaterialLabel;
        if (materialLabel && (kind != "sales" || customer is not null || factor != 1m)) throw new ArgumentException("Malzeme etiketi fiyat bağlamı geçersiz.");
        if (kind is not ("sales" or "purchases") || string.IsNullOrWhiteSpace(companyCode)) throw new ArgumentException("Fiyat bağlamı geçersiz.");
        // A row from another company code is refused before any price query runs.
        if (S(material, "SirketKodu") != companyCode || customer is not null && S(customer, "SirketKodu") != companyCode || S(company, "SirketKodu") != companyCode) throw new ErpAccessDeniedException();
        ErpPricingRules.RateWindow(date, 1);
        SqlConnection c = connection;
        int materialId = (int)N(material, "MalzemeId");
        int customerId = customer is null ? 0 : (int)N(customer, "CariId");
        // Returns use the first card price (FiyatSI1 for sales, FiyatAI1 for purchases) in local
        // currency at rate 1; a zero or negative card price falls through to the normal lookup.
        if (purpose == ErpPricePurpose.Return)
        {
            decimal returnPrice = N(material, kind == "sales" ? "FiyatSI1" : "FiyatAI1");
            if (returnPrice > 0m)
                return new ErpPriceQuote(ErpPricingRules.ConvertToLocal(returnPrice, 1m, factor, scale), "Malzeme kartı iade fiyatı", scale, 1, "TRY", returnPrice, 1m, null, "Yerel para", factor)
                {
                    DefaultCurrency = await DocumentCurrencyDefaults.Read(connection, pricingTransaction, companyCode, company, kind, date, timeout, ct)
                };
        }
        Dictionary<string, object?>? row = null;
        string unitSource = "Sabit " + (kind == "sales" ? "satış" : "alım") + " fiyatı";
        // Contracts apply only to sales with a customer: approved, type 1, valid on the date and
        // linked to this customer, taking the newest detail row.
        if (kind == "sales" && customer is not null)
        {
            // A null transaction keeps the query on the constructor transaction.
            row = (await Rows(c, null, "SELECT TOP(1) d.* FROM dbo.FİyatSozlesmeDetaylari d WHERE d.MalzemeId=@material AND d.FıyatSozlesmeId IN(SELECT s.Id FROM dbo.FiyatSozlesmeleri s WHERE s.SirketKodu=@company AND s.Turu=1 AND s.Onaylandi=1 AND s.BaslangicTarihi<=@date AND s.BitisTarihi>=@date) AND d.FıyatSozlesmeId IN(SELECT b.FıyatSozlesmeId FROM dbo.FiyatSozlesmeCariBaglanti b WHERE b.CariId=@customer) ORDER BY d.Id DESC",
                ct, ("@material", materialId), ("@company", companyCode), ("@date", date), ("@customer", customerId))).FirstOrDefault();
            if (row is not null) unitSource = "Satış fiyat sözleşmesi";
        }
        if (row is null)
        {
            // Labels pass emptyPayment, so they only see rows without a payment code; the variant
            // applies here only, since the contract query ignores variants.
            row = await ReadCatalog(kind, materialId, customer, date, materialLabel, ct, variant: variant);
            if (row is not null) unitSource = "Cari/tarih fiyat kaydı";
        }

        decimal raw;
        // These defaults describe a local-currency price at rate 1 and stay unchanged when no row
        // is found or the row is in currency 1.
        int currencyId = 1;
        string code = "TRY";
        decimal rate = 1m;
        DateTime? rateDate = null;
        string sales = "Yerel para";
        if (row is null)
        {
            // Without a row, the price comes from the card or company fixed-price rules and is
            // always in local currency.
            raw = materialLabel ? ErpPricingRules.MaterialLabelFixed(material, company) : ErpPricingRules.Fixed(material, customer, company, kind);
        }
        else
        {
            // An absent or null Fiyat throws instead of being read as 0 by N.
            if (row.GetValueOrDefault("Fiyat") is null) throw new ArgumentException("ERP fiyat kaydında tutar tanımlı değil.");
            raw = N(row, "Fiyat");
            currencyId = (int)N(row, "DovizTuru");
            // For labels a currency of 0 or below is read as local currency; for other purposes it
            // throws.
            if (materialLabel && currencyId <= 1) currencyId = 1;
            else if (currencyId < 1) throw new ArgumentException("ERP fiyatının para birimi tanımlı değil.");
            if (currencyId > 1)
            {
                // The company setting chooses the rate side: SatisFaturalariKurTipi for sales,
                // AlisFaturalariKurTipi for purchases; 1 means selling rate and 0 buying rate.
                object? rateType = company.GetValueOrDefault(kind == "sales" ? "SatisFaturalariKurTipi" : "AlisFaturalariKurTipi");
                // Outside label mode a missing rate type, or one other than 0 or 1, throws; labels
                // skip this check and always use the selling rate.
                if (!materialLabel && (rateType is null or DBNull || Convert.ToInt32(rateType) is not (0 or 1)))
                    throw new ArgumentException("Şirketin fatura kur tipi tanımlı değil; fiyat atanmadı.");
                bool selling = materialLabel || Convert.ToInt32(rateType) == 1;
                // Labels read the rate with a three-day lookback and Rate's utility ranking;
                // document lines use a one-day lookback and the plain window.
                sales = selling ? "Satış kuru" : "Alış kuru";
                (rate, rateDate, code) = await Rate(currencyId, date, selling, ct, materialLabel ? 3 : 1, materialLabel);
            }
        }
        // Label conversion uses raw and rate only; other purposes also apply the quantity factor
        // and decimal scale through ConvertToLocal.
        decimal local = materialLabel ? ErpPricingRules.MaterialLabelConvert(raw, rate) : ErpPricingRules.ConvertToLocal(raw, rate, factor, scale);
        // Example: a USD row of 12.5 at selling rate 32.1 appends "· USD 12,50000 × satış kuru
        // 32,10000 → TRY", with numbers in Turkish format and five decimals.
        if (currencyId > 1) unitSource += $" · {code} {raw.ToString("N5", CultureInfo.GetCultureInfo("tr-TR"))} × {sales.ToLowerInvariant()} {rate.ToString("N5", CultureInfo.GetCultureInfo("tr-TR"))} → TRY";
        // HasCurrencySource records whether currency and rate came from a contract or price list
        // row; labels get no default document currency.
        return new ErpPriceQuote(local, unitSource, scale, currencyId, code, raw, rate, rateDate, sales, factor)
        {
            HasCurrencySource = row is not null,
            DefaultCurrency = materialLabel ? null : await DocumentCurrencyDefaults.Read(connection, pricingTransaction, companyCode, company, kind, date, timeout, ct)
        };
    }

    /// <summary>
    /// Returns the buying or selling rate for a currency and date, together with the rate row's
    /// date and a display code. A currency whose KurDovizTuru is 1 returns rate 1 with no date. A
    /// missing currency, or no positive rate, throws ArgumentException, which several callers catch
    /// and turn into 0.
    /// </summary>
    internal async Task<(decimal Rate, DateTime? Date, string Code)> Rate(int currencyId, DateTime date, bool selling, CancellationToken ct, int lookback = 1, bool utilitySource = false, SqlTransaction? transaction = null)
    {
        // The lookback sets the window; its start (Item1) and end (Item2) bound the rate search
        // below.
        var window = ErpPricingRules.RateWindow(date, lookback);
        var currency = (await Rows(connection, transaction, "SELECT TOP(1) [MerkezBankasıKodu] code,KurDovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct, ("@id", currencyId))).SingleOrDefault()
            ?? throw new ArgumentException("ERP döviz türü bulunamadı; fiyat atanmadı.");
        string code = S(currency, "code");
        // A currency without a central bank code is shown as "Döviz" followed by its id.
        if (string.IsNullOrWhiteSpace(code)) code = $"Döviz {currencyId}";
        if (N(currency, "KurDovizTuru") == 1m) return (1m, null, code);
        DateTime day = date.Date;
        bool weekend = day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
        string column = selling ? "SatisKuru" : "AlisKuru";
        // The day itself always qualifies. Utility mode also accepts any date from the window
        // start on weekdays, and only the exact start day on weekends. Default mode accepts the
        // half-open range from start to end, with end moved to one day after start on weekends.
        string range = utilitySource
            ? (weekend ? "(Tarih=@day OR Tarih=@start)" : "(Tarih=@day OR Tarih>=@start)")
            : "(Tarih=@day OR (Tarih>=@start AND Tarih<@end))";
        // Utility mode prefers a rate dated on the day itself, then the latest one; default mode
        // takes the latest date in range.
        string order = utilitySource ? "CASE WHEN Tarih=@day THEN 0 ELSE 1 END,Tarih DESC" : "Tarih DESC";
        var row = (await Rows(connection, transaction, $"SELECT TOP(1) [{column}] rate,Tarih date FROM dbo.DovizKurlari WHERE SirketKodu=@company AND DovizTuru=@currency AND {range} ORDER BY {order}", ct,
            ("@company", companyCode), ("@currency", currencyId), ("@day", day), ("@start", window.Item1), ("@end", weekend ? window.Item1.AddDays(1) : window.Item2))).FirstOrDefault();
        // A missing row, or a rate of zero or below, throws with the code, the date and the rate
        // side in the message.
        if (row is null || N(row, "rate") <= 0m)
            throw new ArgumentException($"{code} için {day:dd.MM.yyyy} tarihinde geçerli {(selling ? "satış" : "alış")} kuru bulunamadı. Fiyat atanmadı.");
        return (N(row, "rate"), (DateTime)row["date"]!, code);
    }

    /// <summary>
    /// Unit value for classic stock, read from the customer-less price list row. Sales search only
    /// rows without a payment code; purchases are limited to local currency when localPurchase is
    /// set. If no row is found, card prices are used. Foreign rows use the three-day utility rate,
    /// and a failed rate lookup yields 0 instead of an exception.
    /// </summary>
    internal async Task<decimal> ClassicStock(Dictionary<string, object?> material, Dictionary<string, object?> company, bool sales, bool localPurchase, DateTime date, SqlTransaction transaction, CancellationToken ct)
    {
        var row = (await ReadCatalog(sales ? "sales" : "purchases", (int)N(material, "MalzemeId"), null, date, sales, ct, variant: 0, transaction: transaction, currencyType: !sales && localPurchase ? 1 : null));
        if (row is null) return sales ? ErpPricingRules.MaterialLabelFixed(material, company) : fixedPurchasePrice();
        decimal amount = N(row, "Fiyat"); int currency = (int)N(row, "DovizTuru");
        // Only currency 1 is returned as is; any other value, 0 included, goes through Rate.
        if (currency == 1) return amount;
        try { var rate = await Rate(currency, date, sales, ct, 3, true, transaction); return amount * rate.Rate; }
        catch (ArgumentException) { return 0m; }

        // Fixed purchase price taken from the card by the company's purchase list type, which
        // defaults to 1 when unset. Type 0 returns FiyatA of the first slot whose FiyatS is
        // positive; for example, FiyatS1=0 and FiyatS2=15 return FiyatA2. Types 1 to 5 return that
        // slot's FiyatA; any other type, or type 0 without a positive slot, gives 0.
        decimal fixedPurchasePrice()
        {
            int type = (int)N(company, "AlisFiyatListesiTipi");
            if (company.GetValueOrDefault("AlisFiyatListesiTipi") is null or DBNull) type = 1;
            if (type == 0) for (int i = 1; i <= 5; i++)
            {
                // The scan stops at the first slot whose key is absent or null.
                if (material.GetValueOrDefault($"FiyatS{i}") is null) break;
                if (N(material, $"FiyatS{i}") > 0m) return N(material, $"FiyatA{i}");
            }
            return type is >= 1 and <= 5 ? N(material, $"FiyatA{type}") : 0m;
        }
    }

    /// <summary>
    /// Consignment sales price: the customer's payment-code-free price list row on tx, or the label
    /// fixed price when there is none. Foreign amounts are converted at the three-day utility
    /// selling rate, and 0 is returned when that rate cannot be resolved.
    /// </summary>
    internal async Task<decimal> ConsignmentDifference(Dictionary<string, object?> material, Dictionary<string, object?> customer, Dictionary<string, object?> company, DateTime date, SqlTransaction tx, CancellationToken ct)
    {
        if (S(material, "SirketKodu") != companyCode || S(customer, "SirketKodu") != companyCode) throw new ErpAccessDeniedException();
        var row = await ReadCatalog("sales", (int)N(material, "MalzemeId"), customer, date, true, ct, transaction: tx);
        if (row is null) return ErpPricingRules.MaterialLabelFixed(material, company);
        decimal amount = N(row, "Fiyat"); int currency = (int)N(row, "DovizTuru");
        if (currency == 1) return amount;
        try { var rate = await Rate(currency, date, true, ct, 3, true, tx); return amount * rate.Rate; }
        catch (ArgumentException) { return 0m; }
    }
    internal async Task<decimal> ProductTreePurchase(Dictionary<string, object?> material, DateTime date, CancellationToken ct)
    {
        if (S(material, "SirketKodu") != companyCode) throw new ErpAccessDeniedException();
        // Strict search, so conflicting rows of equal priority throw; no row gives 0 and the
        // amount is never currency-converted.
        return (await ReadCatalog("purchases", (int)N(material, "MalzemeId"), null, date, false, ct, strict: true)) is { } row ? N(row, "Fiyat") : 0m;
    }
    /// <summary>
    /// Price for utility screens: the customer-less price list row, otherwise the card fixed
    /// prices; foreign rows are multiplied by the three-day utility rate, and any error from Rate
    /// propagates.
    /// </summary>
    internal async Task<decimal> UtilityPrice(Dictionary<string, object?> material, Dictionary<string, object?> company, string kind, DateTime date, CancellationToken ct)
    {
        if (kind is not ("sales" or "purchases")) throw new ArgumentException("Fiyat türü geçersiz.");
        if (S(material, "SirketKodu") != companyCode || S(company, "SirketKodu") != companyCode) throw new ErpAccessDeniedException();
        var row = await ReadCatalog(kind, (int)N(material, "MalzemeId"), null, date, false, ct);
        if (row is null)
        {
            if (kind == "sales") return ErpPricingRules.MaterialLabelFixed(material, company);
            int type = (int)N(company, "AlisFiyatListesiTipi");
            if (company.GetValueOrDefault("AlisFiyatListesiTipi") is null or DBNull) type = 1;
            // Under list type 0 the five FiyatA slots are scanned. An absent, null or DBNull slot
            // before any positive one returns 0. A positive slot ends the scan, and Fixed then
            // sets the price, as it also does when all five slots exist without a positive one.
            if (type == 0)
                for (int i = 1; i <= 5; i++)
                {
                    if (material.GetValueOrDefault($"FiyatA{i}") is null or DBNull) return 0m;
                    if (N(material, $"FiyatA{i}") > 0m) break;
                }
            return ErpPricingRules.Fixed(material, null, company, kind);
        }
        decimal amount = N(row, "Fiyat"); int currency = (int)N(row, "DovizTuru");
        // Here a currency of 0 or below counts as local rather than throwing.
        if (currency <= 1) return amount;
        return amount * (await Rate(currency, date, kind == "sales", ct, 3, true)).Rate;
    }

    /// <summary>
    /// Prices an incoming e-dispatch line and returns the amount with a source text. A positive
    /// purchase price from the customer-aware price list or the fixed rules takes precedence.
    /// Otherwise "sales" mode uses the sales price and "lastPurchase" mode the customer's newest
    /// incoming document line. Each result is multiplied by factor through
    /// IncomingDispatchRules.Multiply.
    /// </summary>
    internal async Task<(decimal, string)> IncomingDispatchPrice(Dictionary<string, object?> material, Dictionary<string, object?> customer, Dictionary<string, object?> company, DateTime date, decimal factor, string mode, CancellationToken ct)
    {
        // A wrong mode, a non-positive factor or a row of another company code all throw the same
        // ArgumentException.
        if (mode is not ("lastPurchase" or "sales") || factor <= 0m ||
            S(material, "SirketKodu") != companyCode || S(customer, "SirketKodu") != companyCode || S(company, "SirketKodu") != companyCode)
            throw new ArgumentException("Gelen e-irsaliye fiyat bağlamı geçersiz.");
        // Only companies whose currency type is 1 are accepted.
        if (N(company, "DovizTuru") != 1m)
            throw new CardRuleException("Gelen e-irsaliye fiyatlaması TRY dışı şirket para biriminde doğrulanmadı.");
        ErpPricingRules.RateWindow(date, 3);
        // Strict, customer-aware search; sales look only at payment-code-free rows. No row falls
        // back to the company fixed price. Foreign amounts use the three-day utility rate of the
        // same side, and errors from Rate propagate.
        async Task<decimal> fixedCatalog(bool sales)
        {
            var row = await Catalog(sales ? "sales" : "purchases", (int)N(material, "MalzemeId"), customer, date, sales, ct, true);
            if (row is null) return IncomingDispatchRules.CompanyFixed(material, company, sales);
            decimal raw = N(row, "Fiyat"); int currency = (int)N(row, "DovizTuru");
            if (currency < 1) throw new CardRuleException("Fiyat kaydının döviz türü tanımlı değil.");
            return currency == 1 ? raw : IncomingDispatchRules.Multiply(raw, (await Rate(currency, date, sales, ct, 3, true)).Rate);
        }
        decimal purchase = await fixedCatalog(false);
        string sourceName = "Tanımlı/şirket alış fiyatı";
        // A zero catalog result falls back to the customer fixed purchase price.
        if (purchase == 0m)
        {
            purchase = ErpPricingRules.Fixed(material, customer, company, "purchases");
            sourceName = "Cari sabit alış fiyatı";
        }
        // Only a positive purchase price returns here; a negative one falls through to the mode
        // branch just as zero does.
        if (purchase > 0m) return (IncomingDispatchRules.Multiply(purchase, factor), sourceName);
        if (mode == "sales")
        {
            decimal sale = await fixedCatalog(true);
            sourceName = "Tanımlı/şirket satış fiyatı";
            if (sale == 0m)
            {
                sale = ErpPricingRules.Fixed(material, customer, company, "sales");
                sourceName = "Cari sabit satış fiyatı";
            }
            // A zero sales price is still returned; only a negative one throws.
            if (sale < 0m) throw new CardRuleException("Negatif satış fiyatı kullanılamaz.");
            return (IncomingDispatchRules.Multiply(sale, factor), sourceName);
        }
        // Unit cost of the newest incoming line (GirisCikisKodu=1, Turu=1) for this customer: net
        // plus reflected warehouse, expense and foreign-trade costs, minus reflected
        // price-difference service income, divided by AnaMiktari. A zero or null quantity gives 0.
        // Example: net 1000, costs 50, 30 and 20, income 0, quantity 10 gives 110.
        var rows = await Rows(connection, null,
            "SELECT TOP(1) CASE WHEN ISNULL(AnaMiktari,0)=0 THEN 0 ELSE (ISNULL(Net,0)+ISNULL(YansiyanAntrepoMasraflariNet,0)+ISNULL(YansiyanGiderlerNet,0)+ISNULL(YansiyanDisTicaretMasraflari,0)-ISNULL(YansiyanFiyatFarkiHizmetBedeliGelirleri,0))/AnaMiktari END price FROM dbo.BelgeDetaylari WHERE MalzemeId=@material AND SirketKodu=@company AND GirisCikisKodu=1 AND Turu=1 AND CariHesapId=@customer ORDER BY Tarih DESC,ID DESC",
            ct,
            ("@material", (int)N(material, "MalzemeId")), ("@company", companyCode), ("@customer", (int)N(customer, "CariId")));
        // With no earlier line the price is 0.
        decimal last = rows.Count == 0 ? 0m : N(rows[0], "price");
        if (last < 0m) throw new CardRuleException("Negatif son alış fiyatı kullanılamaz.");
        return (IncomingDispatchRules.Multiply(last, factor), "Cari son alış fiyatı (yansıyan giderler dahil)");
    }

    /// <summary>Fiyat Karşılaştırma sayfasının mevcut satır modlarını aynı şirket, tarih ve kurala göre okur.</summary>
    internal async Task<ErpPriceQuote> InvoiceControlQuote(Dictionary<string,object?> material, Dictionary<string,object?>? customer, Dictionary<string,object?> company, DateTime date, int variant, SqlTransaction tx, CancellationToken ct)
    {
        // With a customer the order rules apply, including the contract lookup.
        if (customer is not null) return await OrderControlQuote(material, customer, company, date, variant, tx, ct);
        if (S(material,"SirketKodu")!=companyCode || S(company,"SirketKodu")!=companyCode) throw new ErpAccessDeniedException();
        // Customer-less search on tx; the variant falls back to variant 0 when it finds nothing.
        var row = await ReadCatalog("sales", (int)N(material,"MalzemeId"), null, date, false, ct, variant: variant, transaction: tx);
        // A row whose price is not positive counts as no row, and the fixed sales price is used.
        decimal unit = row is not null && N(row,"Fiyat")>0m ? N(row,"Fiyat") : ErpPricingRules.Fixed(material,null,company,"sales");
        string source = row is not null && N(row,"Fiyat")>0m ? "Fiyat Listesi" : unit>0m ? "Sabit Fiyat" : "Tanımsız";
        // The quote is nominal: scale 28, empty code, raw equal to unit, rate 1 and factor 1, with
        // no conversion.
        return new ErpPriceQuote(unit,source,28,row is null ? 1 : (int)N(row,"DovizTuru"),"",unit,1m,null,"Nominal fiyat",1m);
    }

    /// <summary>
    /// Control price for orders: the newest approved contract detail for the customer, otherwise
    /// the customer-aware price list, otherwise the fixed sales price. The source text follows
    /// whichever of these supplied the price.
    /// </summary>
    internal async Task<ErpPriceQuote> OrderControlQuote(Dictionary<string,object?> material,Dictionary<string,object?>? customer,Dictionary<string,object?> company,DateTime date,int variant,SqlTransaction? transaction,CancellationToken ct)
    {
        if (S(material,"SirketKodu")!=companyCode || customer is not null && S(customer,"SirketKodu")!=companyCode || S(company,"SirketKodu")!=companyCode) throw new ErpAccessDeniedException();
        int materialId=(int)N(material,"MalzemeId");
        // Without a customer the contract query is skipped entirely.
        var row = customer is null ? null : (await Rows(connection,transaction,"SELECT TOP(1) d.* FROM dbo.FİyatSozlesmeDetaylari d WHERE d.MalzemeId=@material AND d.FıyatSozlesmeId IN(SELECT s.Id FROM dbo.FiyatSozlesmeleri s WHERE s.SirketKodu=@company AND s.Turu=1 AND s.Onaylandi=1 AND s.BaslangicTarihi<=@date AND s.BitisTarihi>=@date) AND d.FıyatSozlesmeId IN(SELECT b.FıyatSozlesmeId FROM dbo.FiyatSozlesmeCariBaglanti b WHERE b.CariId=@customer) ORDER BY d.Id DESC",ct,("@material",materialId),("@company",companyCode),("@date",date),("@customer",(int)N(customer,"CariId")))).FirstOrDefault();
        string source="Sözleşme";
        // A contract row priced at zero or below is replaced by the price list search.
        if (row is null || N(row,"Fiyat")<=0m) { row=await ReadCatalog("sales",materialId,customer,date,false,ct,variant:variant,transaction:transaction); source="Fiyat Listesi"; }
        decimal unit = row is not null && N(row,"Fiyat")>0m ? N(row,"Fiyat") : ErpPricingRules.Fixed(material,customer,company,"sales");
        if (row is null || N(row,"Fiyat") <= 0m) source = unit > 0m ? "Sabit Fiyat" : "Tanımsız";
        return new ErpPriceQuote(unit,source,28,row is null?1:(int)N(row,"DovizTuru"),"",unit,1m,null,"Nominal fiyat",1m);
    }

    /// <summary>
    /// Customer price-list price for order import, or 0 when none is found. With vatIncluded the
    /// material's Kdv percentage is added; for example, 200 with Kdv 20 gives 200 + 200/100 × 20 =
    /// 240.
    /// </summary>
    internal async Task<decimal> OrderImportQuote(Dictionary<string,object?> material,Dictionary<string,object?> customer,Dictionary<string,object?> company,bool vatIncluded,DateTime date,SqlTransaction transaction,CancellationToken ct)
    {
        if (S(material,"SirketKodu")!=companyCode || S(customer,"SirketKodu")!=companyCode || S(company,"SirketKodu")!=companyCode) throw new ErpAccessDeniedException();
        var row=await ReadCatalog("sales",(int)N(material,"MalzemeId"),customer,date,false,ct,transaction:transaction);
        decimal price=row is null?0m:N(row,"Fiyat");
        return vatIncluded ? price+price/100m*N(material,"Kdv") : price;
    }
    internal async Task<decimal> OrderImportComparison(Dictionary<string,object?> material,Dictionary<string,object?> company,DateTime date,SqlTransaction transaction,CancellationToken ct)
    {
        if (S(material,"SirketKodu")!=companyCode || S(company,"SirketKodu")!=companyCode) throw new ErpAccessDeniedException();
        // The search is customer-less, payment-code-free and local-currency-only, so the amount
        // needs no conversion; with no row it falls back to the label fixed price.
        var row=await ReadCatalog("sales",(int)N(material,"MalzemeId"),null,date,true,ct,strict:false,transaction:transaction,currencyType:1);
        return row is null ? ErpPricingRules.MaterialLabelFixed(material,company) : N(row,"Fiyat");
    }

    /// <summary>
    /// Purchase price for requests: the price list row or the card fixed purchase price, converted
    /// at the buying rate with a fallbackDays utility lookback, then multiplied by factor. Example:
    /// 10 in a foreign currency at rate 32 with factor 2 gives 640.
    /// </summary>
    internal async Task<decimal> RequestPurchasePrice(Dictionary<string, object?> material, Dictionary<string, object?> company, DateTime date, decimal factor, CancellationToken ct, int fallbackDays = 3)
    {
        // A non-positive factor is rejected with the same exception as a company mismatch.
        if (S(material, "SirketKodu") != companyCode || S(company, "SirketKodu") != companyCode || factor <= 0m) throw new ErpAccessDeniedException();
        Dictionary<string, object?> sourceCompany = company;
        object? listType = company.GetValueOrDefault("AlisFiyatListesiTipi");
        // For list type 0, the first slot with a positive FiyatS sets the type. If the scan
        // reaches a missing slot or passes all five without a match, the type is -1.
        if (listType is not null and not DBNull && Convert.ToInt32(listType) == 0)
        {
            int type = -1;
            for (int i = 1; i <= 5; i++)
            {
                if (material.GetValueOrDefault("FiyatS" + i) is null or DBNull) break;
                if (N(material, "FiyatS" + i) > 0m) { type = i; break; }
            }
            // A copy of the company row carries the chosen type, so the caller's dictionary is not
            // modified.
            sourceCompany = new Dictionary<string, object?>(company) { ["AlisFiyatListesiTipi"] = type };
        }
        return await purchasePrice();

        async Task<decimal> purchasePrice()
        {
            var row = await ReadCatalog("purchases", (int)N(material, "MalzemeId"), null, date, false, ct);
            decimal raw = row is null ? ErpPricingRules.Fixed(material, null, sourceCompany, "purchases") : N(row, "Fiyat");
            decimal currencyRate = 1m;
            // Any currency other than 1 is converted, and 0 or below throws.
            if (row is not null && N(row, "DovizTuru") != 1m)
            {
                int currency = (int)N(row, "DovizTuru");
                if (currency < 1) throw new ArgumentException("Alış fiyatının döviz türü tanımlı değil.");
                currencyRate = (await Rate(currency, date, false, ct, fallbackDays, true)).Rate;
            }
            return raw * currencyRate * factor;
        }
    }

    /// <summary>
    /// Retail transfer price from the payment-code-free price list row on the given transaction,
    /// strict unless ncr is set. It falls back to the label fixed price, and foreign rows use the
    /// three-day utility selling rate, with errors propagating.
    /// </summary>
    internal async Task<decimal> RetailTransferPrice(Dictionary<string, object?> material, Dictionary<string, object?> company,
        bool scale, DateTime date, SqlTransaction transaction, CancellationToken ct, bool ncr = false)
    {
        if (S(material, "SirketKodu") != companyCode || S(company, "SirketKodu") != companyCode) throw new ErpAccessDeniedException();
        // With scale, the customer values are '*' for code, group and subgroup; the special codes
        // read as empty strings because their keys are absent.
        var customer = scale ? new Dictionary<string, object?> { ["Kodu"] = "*", ["GrupKodu"] = "*", ["AltGrupKodu"] = "*" } : null;
        var row = await ReadCatalog("sales", (int)N(material, "MalzemeId"), customer, date, true,
            ct, strict: !ncr, transaction: transaction, currencyType: scale || ncr ? 1 : null);
        // Under ncr a zero price also falls back to the label fixed price.
        if (row is null || ncr && N(row, "Fiyat") == 0m) return ErpPricingRules.MaterialLabelFixed(material, company);
        decimal amount = N(row, "Fiyat"); int currency = (int)N(row, "DovizTuru");
        if (currency == 1) return amount;
        var rate = await Rate(currency, date, true, ct, 3, true, transaction);
        return amount * rate.Rate;
    }
    internal async Task<decimal> ProductionPurchase(Dictionary<string, object?> material, DateTime date, CancellationToken ct)
        => await ProductionCatalogPrice("purchases", material, date, ct);
    internal async Task<decimal> ProductionSale(Dictionary<string, object?> material, DateTime date, CancellationToken ct)
        => await ProductionCatalogPrice("sales", material, date, ct);
    /// <summary>
    /// Shared by ProductionPurchase and ProductionSale: a strict, customer-less search on the date
    /// with its time removed, returning the unconverted price or 0 when no row is found.
    /// </summary>
    private async Task<decimal> ProductionCatalogPrice(string kind, Dictionary<string, object?> material, DateTime date, CancellationToken ct)
    {
        if (S(material, "SirketKodu") != companyCode) throw new ErpAccessDeniedException();
        var row = await ReadCatalog(kind, (int)N(material, "MalzemeId"), null, date.Date, false, ct, strict: true);
        return row is null ? 0m : N(row, "Fiyat");
    }
}

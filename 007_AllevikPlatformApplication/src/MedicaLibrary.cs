/*
 * Turns a JSON export into import documents, in one of two shapes: treatments (mode 0) or
 * collections (mode 1). Parse deserializes the list, wraps each kept entry in a MedicaDocument and
 * rewrites the DateTime values found anywhere in it. The document's derived properties then yield
 * the codes, date, payment kind and series pair. MedicaOptions holds the account numbers chosen
 * per currency and per bank or cash.
 */
using System.Globalization;
using Newtonsoft.Json;
using Allevik.Platform.Application.Medica;
namespace Allevik.Platform.Application;

public sealed record MedicaOptions(bool Hidden = false, int TlBank = 0, int UsdBank = 0, int EurBank = 0, int GbpBank = 0, int TlCash = 0, int UsdCash = 0, int EurCash = 0, int GbpCash = 0, int Pos = 0)
{
    /// <summary>
    /// Bank-flagged ISO codes take the bank account and the rest take the cash account. An unknown
    /// code gives 0 either way.
    /// </summary>
    public int Account(string iso, bool bank) => iso switch
    {
        "TRY" when bank => TlBank,
        "USD" when bank => UsdBank,
        "EUR" when bank => EurBank,
        "GBP" when bank => GbpBank,
        "TRY" => TlCash,
        "USD" => UsdCash,
        "EUR" => EurCash,
        "GBP" => GbpCash,
        _ => 0
    };

    /// <summary>
    /// Both arrays keep the order TRY, USD, EUR, GBP.
    /// </summary>
    public int[] Banks => [TlBank, UsdBank, EurBank, GbpBank];

    public int[] Cash => [TlCash, UsdCash, EurCash, GbpCash];
}

public sealed record MedicaDocument(int Mode, int Index, TreatmentIntegrationModel.RootObject? Treatment = null, CollectionIntegrationModel.Root? Collection = null, string? ManualNumber = null)
{
    /// <summary>
    /// The treatment is preferred over the collection. With neither present the id is 0, giving
    /// "MDS-000000000000".
    /// </summary>
    public string Reference => MedicaImport.Code(Treatment?.Id ?? Collection?.Id ?? 0);

    public string CustomerCode => MedicaImport.Code(Treatment?.TreatmentPlan?.Patient?.Id ?? Collection?.Patient?.Id ?? 0);

    public string SalesCode => MedicaImport.Code(Treatment?.Assignee?.Id ?? Collection?.CreatedByUser?.Id ?? 0, false);

    public DateTime Date => Treatment?.CompletedAt ?? Collection?.CreatedAt ?? default;

    /// <summary>
    /// For a refund, the payment name comes from the return payment type rather than from the
    /// refund type itself.
    /// </summary>
    public string Payment => Collection?.PaymentType?.Name == "İade" ? Collection.ReturnPaymentType?.Name?.Trim() ?? "" : Collection?.PaymentType?.Name?.Trim() ?? "";

    public bool Refund => Collection?.PaymentType?.Name == "İade";

    /// <summary>
    /// Mode 0 is always "treatment", whatever the payment. Collections are classified by their
    /// trimmed payment name, and any unmatched name becomes "unknown".
    /// </summary>
    public string Kind => Mode == 0 ? "treatment" : Payment switch
    {
        "Nakit" => "cash",
        "Havale" => "bank",
        "Kredi Kartı" => "pos",
        "Kur Farkı" => "exchange",
        _ => "unknown"
    };

    /// <summary>
    /// A refund changes the pair only for cash and bank. An "unknown" kind throws, so callers must
    /// handle unsupported payment names.
    /// </summary>
    public (int, int) Series(bool hidden, short invoiceType) => Kind switch
    {
        "treatment" when hidden => (3, 38),
        "treatment" => (16, 2),
        "cash" when Refund => (4, 2),
        "cash" => (4, 1),
        "bank" when Refund => (7, 4),
        "bank" => (7, 2),
        "pos" => (2, 2),
        "exchange" => (2, 90),
        _ => throw new ArgumentException("Medica tahsilat türü desteklenmiyor: " + Payment)
    };
}

public static class MedicaImport
{
    /// <summary>
    /// The id is left-padded with zeros to 12 characters and then cut to its first 12. So 42 gives
    /// "MDS-000000000042", and a longer id loses its trailing digits.
    /// </summary>
    public static string Code(long id, bool prefix = true) => (prefix ? "MDS-" : "") + id.ToString(CultureInfo.CurrentCulture).PadLeft(12, '0')[..12];

    public static List<MedicaDocument> Parse(string json, int mode)
    {
        // Index is the entry's position in the raw array, counted before null or deleted entries
        // are dropped, so kept indexes can skip numbers. A JSON null list throws
        // JsonSerializationException.
        var documents = mode is < 0 or > 1 ? throw new ArgumentException("Medica aktarım türü geçersiz.")
                                                                       : (mode == 0 ? (JsonConvert.DeserializeObject<List<TreatmentIntegrationModel.RootObject>>(json) ?? throw new JsonSerializationException()).Select((r, i) => new
                                                                       {
                                                                           Root = r,
                                                                           Index = i
                                                                       }).Where(x => x.Root is not null && !x.Root.Deleted)
                                                                        .Select(x => new MedicaDocument(0, x.Index, x.Root, null)).ToList()
                                                                        : (JsonConvert.DeserializeObject<List<CollectionIntegrationModel.Root>>(json) ?? throw new JsonSerializationException()).Select((r, i) => new
                                                                        {
                                                                            Root = r,
                                                                            Index = i
                                                                        }).Where(x => x.Root is not null)
                                                                        .Select(x => new MedicaDocument(1, x.Index, null, x.Root)).ToList());

        // medica's json serializer stores local datetimes as UTC.
        foreach (var document in documents) Normalize((object?)document.Treatment ?? document.Collection);
        return documents;
    }

    private static void Normalize(object? o)
    {
        // Strings must be stopped here: they are IEnumerable, and would otherwise be walked as
        // characters.
        if (o is null or string) return;

        if (o is System.Collections.IEnumerable e)
        {
            foreach (var item in e) Normalize(item);
            return;
        }

        foreach (var p in o.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(DateTime?))
            {
                // A null DateTime? fails the pattern and stays null. Read-only properties are left
                // unchanged.
                if (p.CanWrite && p.GetValue(o) is DateTime v)
                    p.SetValue(o, ErpJsonDates.WallClock(v));
            }
            else if (p.PropertyType.IsClass && p.PropertyType != typeof(string))
            {
                // Only class-typed properties are walked further, so DateTime fields inside
                // structs are not reached.
                Normalize(p.GetValue(o));
            }
        }
    }
}

/*
 * Maps numeric movement types to a module, editor, program code, conversion target and purchase or
 * sales kind. Module picks the editor and the editor picks the program, with dispatch kinds and
 * non-type-2 receipts resolved by DispatchDocumentTypes and ProfessionalReceiptMode.
 */
namespace Allevik.Platform.Application;

public static class MaterialMovementDocuments
{
    /// <summary>
    /// Types 1–9 map to 3; types 11–13, 16–27 and 90 map to 1; all others, such as 10 or 14, map to
    /// 0.
    /// </summary>
    public static int Module(int type) =>
        type is >= 1 and <= 9 ? 3 :
        type is >= 11 and <= 13 || type is >= 16 and <= 27 || type == 90 ? 1 : 0;

    public static bool Dispatch(int type) => type is 11 or 13 or 16 or 18;

    public static string Editor(int type) => Module(type) switch
    {
        1 => Dispatch(type) ? "dispatch" : "material",
        3 => type is 2 or 5 ? "receipt" : "invoice",
        _ => "none"
    };

    public static string Program(int type, string kind) => Editor(type) switch
    {
        "material" => "1-2-1",
        "dispatch" => DispatchDocumentTypes.Program(kind),
        "invoice" => kind == "sales" ? "2-2-1" : "3-2-1",
        "receipt" => type == 2 ? "3-2-5" : ProfessionalReceiptMode.Get(type).Program,
        _ => null
    };

    /// <summary>
    /// Only these four type and action pairs convert; any other pair throws ArgumentException.
    /// </summary>
    public static int Conversion(int type, string action) => (type, action) switch
    {
        (1, "convert-purchase") => 3,
        (11, "convert-purchase") => 13,
        (8, "convert-sales") => 6,
        (18, "convert-sales") => 16,
        _ => throw new System.ArgumentException("Seçili hareket bu bakım dönüşümüne uygun değil.")
    };

    /// <summary>
    /// Types 3/13 and 6/16 switch kind by the flags; for example, type 3 with
    /// salesReturnsInPurchases gives "purchases". Unlisted types are purchases.
    /// </summary>
    public static string Kind(int type, bool salesReturnsInPurchases, bool purchaseReturnsInSales) =>
        type is 3 or 13 ? salesReturnsInPurchases ? "purchases" : "sales" :
        type is 6 or 16 ? purchaseReturnsInSales ? "sales" : "purchases" :
        type is 7 or 8 or 9 or 17 or 18 ? "sales" : "purchases";
}

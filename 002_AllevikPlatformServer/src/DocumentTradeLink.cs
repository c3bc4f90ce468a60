/*
 * Reads foreign-trade link values from a row. Both ids are zero unless DisTicaret is boolean true,
 * and IthalatId is read only when IhracatId is not positive.
 */
namespace Allevik.Platform.Server;
internal static class DocumentTradeLink
{ internal static Dictionary<string, object?> Read(IReadOnlyDictionary<string, object?> source)
  { var disTicaret = source.GetValueOrDefault("DisTicaret") is bool flag && flag; var ihracat = disTicaret ? Convert.ToInt32(source.GetValueOrDefault("IhracatId") ?? 0) : 0; return new() { ["DisTicaret"] = disTicaret, ["IhracatId"] = ihracat, ["IthalatId"] = disTicaret && ihracat <= 0 ? Convert.ToInt32(source.GetValueOrDefault("IthalatId") ?? 0) : 0 }; } }

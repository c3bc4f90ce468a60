/*
 * Groups fixed strings: two session key names and one menu code.
 */
namespace Allevik.Platform.Server;

internal static class ErpSabitleri
{
    internal const string CompanySessionKey = "CompanyId";
    internal const string LanguageSessionKey = "Language";
    internal const string CariMenuKodu = "4-1-1";
}

/*
 * Keeps fixed default day limits for the company blacklist settings and puts them into a company
 * record's values. On save, it fills empty limits on new records and rejects null or negative
 * limits.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class CustomerBlacklistCompanyFields
{
    internal static readonly IReadOnlyDictionary<string,int> Days=new Dictionary<string,int>(StringComparer.Ordinal)
    {["WebKaraListeCekGun"]=15,["WebKaraListeSenetGun"]=15,["WebKaraListeAcikVadeGun"]=90,["WebKaraListeInisiyatifGun"]=10};
    internal static void Defaults(Dictionary<string,object?> values){foreach(var f in Days)if(values.ContainsKey(f.Key))values[f.Key]=f.Value;}
    internal static void ApplyDefaultsAndValidate(int id,Dictionary<string,object?> merged,Dictionary<string,object?> changes)
    {
        foreach(var f in Days)
        {
            // Id 0 marks a new record. A null limit gets its default in both merged and changes,
            // so the default is stored.
            if(id==0&&merged.ContainsKey(f.Key)&&merged[f.Key]==null)changes[f.Key]=merged[f.Key]=f.Value;
            if(changes.TryGetValue(f.Key,out var v)&&(v==null||Convert.ToInt32(v)<0))throw new CardRuleException("Kara liste gün sınırları sıfır veya pozitif tam sayı olmalıdır.",400);
        }
    }
}

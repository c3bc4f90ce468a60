/*
 * Validates and prepares customer card data, with the rules driven by the field metadata in
 * CustomerCardFields.All. The checks cover the mode and id of a save, each field value, the size
 * and keys of a change set, accepted warnings and changes of customer type. Every failure throws a
 * CardRuleException carrying a status code, which is 400 except in Confirm, where it is 409.
 * Defaults and Copy build starting value sets, OptionLabel maps a stored option to its label, and
 * Fingerprint hashes a value set so two sets can be compared.
 */
using System.Text.Json;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application;
public static class CustomerCardRules
{
    /// <summary>
    /// "new" requires id 0, while "edit" and "copy" require a positive id. For example, ("edit", 0)
    /// throws and ("new", 5) throws.
    /// </summary>
    public static void ValidateMode(string mode,int id){if((mode!="new"&&mode!="edit"&&mode!="copy")||(mode=="new")!=(id==0)||id<0)throw new CardRuleException("Cari işlem türü veya kimliği geçersiz.",400);}
    /// <summary>
    /// TryAdd gives boolean fields "false" only when the list above does not already name them, so
    /// "Aktif" stays "true".
    /// </summary>
    public static Dictionary<string,string> Defaults(){var d=new Dictionary<string,string>{["Kodu"]="",["Adi"]="",["Aktif"]="true",["Turu"]="0",["Ulke"]="TR",["SirketTuru"]="1",["KullanimTuru"]="0",["SektorKodu"]="0",["SabitFiyatSira"]="1",["DovizTuru"]="1",["RaporlamaDovizTuru"]="1",["OdemeTipi"]="0",["HesapKapatmaTipi"]="0",["EfaturaSenaryo"]="0",["EIrsaliyeSenaryo"]="0",["KonumLatitude"]="0",["KonumLongitude"]="0",["RiskDavranim"]="0",["Risklimit"]="0",["IslemTarihiKilitGunSayisi"]="0",["VadeTarihiGunSayisi"]="0"};foreach(var f in CustomerCardFields.All.Where(f=>f.Kind=="boolean"))d.TryAdd(f.Key,"false");return d;}
    /// <summary>
    /// Required fields are checked before any format check. When changed is given, only the listed
    /// keys get format checks, and keys missing from values are skipped.
    /// </summary>
    public static void ValidateValues(IReadOnlyDictionary<string,string> values,IReadOnlyList<string> required,IEnumerable<string>? changed=null){
        // A missing value counts the same as a blank one. The message uses the field label, or the
        // raw key when no field matches.
        foreach(var field in required){if(!values.TryGetValue(field,out var raw)||string.IsNullOrWhiteSpace(raw))throw new CardRuleException((CustomerCardFields.All.FirstOrDefault(f=>f.Key==field)?.Label??field)+" zorunlu alandır.",400);}
        // Blank risk-behaviour and e-document scenario values are rejected before the general rule
        // that skips empty values. Number fields accept a sign and a decimal point but no
        // thousands separators. Integer fields accept only plain digits up to 9999, so "-1" and
        // "+5" fail.
        foreach(var field in CustomerCardFields.All){if(changed!=null&&!changed.Contains(field.Key))continue;if(!values.TryGetValue(field.Key,out var v))continue;if(field.Key=="RiskDavranim"&&string.IsNullOrWhiteSpace(v))throw new CardRuleException("Risk limiti davranımı seçin.",400);if(field.Key is "EfaturaSenaryo" or "EIrsaliyeSenaryo"&&string.IsNullOrWhiteSpace(v))throw new CardRuleException("E-Belge gönderim senaryosu seçin.",400);if(string.IsNullOrEmpty(v))continue;if(v.Length>4000)throw new CardRuleException(field.Label+" çok uzun.",400);if(field.Options!=null&&!field.Options.Any(o=>o.Value==v))throw new CardRuleException(field.Label+" seçimi geçersiz.",400);if(field.Kind=="number"&&!decimal.TryParse(v,System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out _))throw new CardRuleException(field.Label+" sayısal olmalı.",400);if(field.Kind=="integer"&&(!int.TryParse(v,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var i)||i>9999))throw new CardRuleException(field.Label+" 0–9999 arasında tam sayı olmalı.",400);if(field.Key is "KonumLatitude"or"KonumLongitude")CustomerLocationRules.Validate(field.Key,v);if(field.Kind=="date"&&!DateTime.TryParseExact(v,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _))throw new CardRuleException(field.Label+" tarihi geçersiz.",400);if(field.Kind=="boolean"&&v is not("true"or"false"))throw new CardRuleException(field.Label+" değeri geçersiz.",400);}
    }
    /// <summary>
    /// Single throws for an unknown fieldKey. A blank value gives null, and a value that matches no
    /// option throws.
    /// </summary>
    public static string? OptionLabel(string fieldKey,string? value){if(string.IsNullOrWhiteSpace(value))return null;var field=CustomerCardFields.All.Single(f=>f.Key==fieldKey);return field.Options?.FirstOrDefault(o=>o.Value==value)?.Label??throw new CardRuleException(field.Label+" seçimi geçersiz.",400);}
    /// <summary>
    /// Sorting the keys ordinally makes the hash independent of insertion order, so equal contents
    /// give the same uppercase hex SHA-256 string.
    /// </summary>
    public static string Fingerprint(IReadOnlyDictionary<string,string> values)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(values.OrderBy(p=>p.Key,StringComparer.Ordinal)))));
    /// <summary>
    /// The copy keeps every value except the codes, which are cleared so the new card does not
    /// reuse them.
    /// </summary>
    public static Dictionary<string,string> Copy(IReadOnlyDictionary<string,string> source){var d=source.ToDictionary(p=>p.Key,p=>p.Value);d["Kodu"]="";d["OncekiKodu"]="";d["MuhasebeKodu"]="";d["MuhasebeNazimHesap"]="";return d;}
    /// <summary>
    /// Null values count as zero length toward the 128000-character total. Each key must name a
    /// known field that is not read-only.
    /// </summary>
    public static void ValidateChanges(IReadOnlyDictionary<string,string> changes){if(changes==null||changes.Count>128||changes.Values.Sum(v=>v?.Length??0)>128000)throw new CardRuleException("Cari alanları geçersiz veya çok uzun.",400);foreach(var key in changes.Keys)if(!CustomerCardFields.All.Any(f=>f.Key==key&&!f.ReadOnly))throw new CardRuleException("Desteklenmeyen veya salt okunur alan gönderildi.",400);}
    /// <summary>
    /// A null accepted list leaves every warning unaccepted. The unaccepted warnings are returned
    /// with the 409.
    /// </summary>
    public static void Confirm(IReadOnlyList<string> warnings,IReadOnlyList<string>? accepted){var missing=warnings.Where(w=>accepted?.Contains(w)!=true).ToArray();if(missing.Length>0)throw new CardRuleException("Kaydetmeden önce uyarıları kontrol edin.",409,missing);}
    /// <summary>
    /// Only edit mode is checked. Any change into or out of types 3, 4, 6, 7 or 90 throws, while
    /// "0" to "1" passes. A missing Turu reads as null, so null to "3" also throws.
    /// </summary>
    public static void ValidateTypeTransition(string mode,IReadOnlyDictionary<string,string> original,IReadOnlyDictionary<string,string> values){var oldType=original.GetValueOrDefault("Turu");var newType=values.GetValueOrDefault("Turu");if(mode=="edit"&&oldType!=newType&&(new[]{"3","4","6","7","90"}.Contains(oldType)||new[]{"3","4","6","7","90"}.Contains(newType)))throw new CardRuleException("Gönderilen cari türleri arasında geçiş için ERP tür/tarihçe işlemi kullanılmalıdır.",400);}
}

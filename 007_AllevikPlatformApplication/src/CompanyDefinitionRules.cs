namespace Allevik.Platform.Application;

public static class CompanyDefinitionRules
{
    /// <summary>
    /// A company card (dbo.Sirketler values) needs a code and a name; a new card (id 0) also needs
    /// its year. Only the values given are checked on an update.
    /// </summary>
    public static void Validate(IReadOnlyDictionary<string, object?> values, int id)
    {
        bool Blank(string key) => string.IsNullOrWhiteSpace(Convert.ToString(values.GetValueOrDefault(key)));
        if ((id == 0 || values.ContainsKey("SirketKodu")) && Blank("SirketKodu"))
            throw new CardRuleException("Şirket kodu boş olamaz.");
        if ((id == 0 || values.ContainsKey("Adi")) && Blank("Adi"))
            throw new CardRuleException("Şirket adı boş olamaz.");
        if (id == 0 && values.GetValueOrDefault("Yıl") is not int)
            throw new CardRuleException("Şirket yılı gereklidir.");
    }
}

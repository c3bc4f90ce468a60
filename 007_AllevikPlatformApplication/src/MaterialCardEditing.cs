namespace Allevik.Platform.Application;

public static class MaterialCardEditing
{
    /// <summary>
    /// A saved card whose type changes must be checked for child cards pointing at it.
    /// </summary>
    public static bool RequiresChildTypeCheck(int materialId, int type) => materialId > 0;

    /// <summary>
    /// A withholding ratio such as 5/10 needs a positive denominator and a numerator from 0 up to it.
    /// </summary>
    public static void ValidateWithholding(decimal numerator, decimal denominator)
    {
        if (denominator <= 0 || numerator < 0 || numerator > denominator)
            throw new CardRuleException("Tevkifat oranı geçersiz; pay 0 ile payda arasında, payda sıfırdan büyük olmalıdır.");
    }
}

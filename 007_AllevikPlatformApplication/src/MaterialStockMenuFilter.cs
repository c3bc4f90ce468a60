namespace Allevik.Platform.Application;

/// <summary>
/// The classic material stock menu report's filter relayed in a print filter: the departments
/// asked for (null for all).
/// </summary>
public sealed record MaterialStockMenuFilter(string[]? Departments = null)
{
    public void Validate()
    {
        if (Departments is not null && Departments.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Departman kodu boş olamaz.");
    }
}

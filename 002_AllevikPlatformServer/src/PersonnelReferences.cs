namespace Allevik.Platform.Server;

/// <summary>
/// Card fields that name a row of another table by its Id column. A Global table is shared by all
/// companies (the payroll reads the law and insurance codes without a company); any other must hold
/// the row for the card's company.
/// </summary>
internal static class PersonnelReferences
{
    internal static readonly (string Field, string Table, string Id, bool Global)[] All = [
        ("DepartmanKodu", "Bolumler", "BolumKodu", false),
        ("VardiyaId", "PersonelVardiya", "Id", false),
        ("KanunId", "PersonelKanunTanimlari", "Id", true),
        ("SigortaKoduId", "PersonelSigortaKodlari", "Id", true)];
}

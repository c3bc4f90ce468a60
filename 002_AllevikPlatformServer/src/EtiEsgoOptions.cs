namespace Allevik.Platform.Server;

/// <summary>
/// The Eti Esgo import choices: the project and depot written on documents, the POS default and
/// which missing cards the import may create.
/// </summary>
internal sealed record EtiEsgoOptions(string Project, string Depot, bool DefaultPos, bool CreateCustomers, bool CreateMaterials, bool CreatePaymentTerms);

namespace Allevik.Platform.Server;

/// <summary>
/// A personnel card save. Version is the card and family token (PersonnelStore.Version); Values are
/// the card's fields (PersonnelRules.CardFields) as text; Family holds the family rows as sent, an ID
/// naming a stored row; Documents are added only with a new card. NumberMode and NumberTemplateId
/// name the number template a typed code was taken from.
/// </summary>
internal sealed record PersonnelSave(int Id, string Version, string Scope, Dictionary<string, string?> Values, Dictionary<string, string>[] Family,
    PersonnelDocumentFile[]? Documents = null, string? NumberMode = null, int NumberTemplateId = 0);

/// <summary>
/// A document sent with a new card; Content is base64.
/// </summary>
internal sealed record PersonnelDocumentFile(string Name, string Description, string Content);

/// <summary>
/// Deletes a card or sets its approval.
/// </summary>
internal sealed record PersonnelCommand(int Id, string Version, bool Approved = false);

/// <summary>
/// Saves or deletes one row of a contract section (PersonnelContractRules.Modes); Version is the
/// row's token, Values the section's fields as text.
/// </summary>
internal sealed record PersonnelContractCommand(int PersonnelId, string Mode, int Id, string Version, Dictionary<string, string?> Values);

/// <summary>
/// Adds (Id 0), describes or deletes one document of a card. Version is the stored document's
/// token; Content is base64 and read only when adding.
/// </summary>
internal sealed record PersonnelDocumentSave(int Personnel, int Id, string Scope, string Version, string Name, string Description, string Content);

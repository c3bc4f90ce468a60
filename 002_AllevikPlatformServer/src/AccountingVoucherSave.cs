using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// An accounting voucher sent for saving: Id 0 is a new voucher, Version the one the editor
/// opened; each line's values stay raw until the voucher's field list reads them.
/// </summary>
internal sealed record AccountingVoucherSave(int Id, string Scope, string Version, int Type, DateTime Date, string Number, string Department,
    string Description, bool Hidden, List<Dictionary<string, JsonElement>> Lines, string NumberMode = "manual", int NumberTemplateId = 0);

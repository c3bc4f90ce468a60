/*
 * Immutable settings records whose defaults apply to any parameter a caller omits.
 */
namespace Allevik.Platform.Application;

public sealed record RapidEntryPreferences(bool Preview = true, bool PreviewRight = false, bool ResetSearch = false, string Warehouse = "");

/// <summary>
/// Dealers defaults to null rather than an empty array, so readers must handle null.
/// </summary>
public sealed record DealerIntegrationPreferences(int Minutes = 30, int[]? Dealers = null);

public sealed record DalberaExcelRemembered(
    bool CreateCustomer = false,
    bool CreateMaterial = true,
    bool CreateSalesperson = true,
    bool TaxpayerNumber = true,
    bool Today = false,
    bool SelectedWarehouse = true);

public sealed record BandMenuPreference(string Kind, string Name, string Code = "", string ModuleId = "");

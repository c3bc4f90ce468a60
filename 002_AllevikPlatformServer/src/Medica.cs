/*
 * Immutable records hold a snapshot with its options, state string, authority, expiry and nonce,
 * the loaded state, and a computed plan whose Version is derived from its own contents.
 */
using System.Text.Json;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed record MedicaSnapshot(MedicaDocument Document, MedicaOptions Options, string State, string Authority, long Expiry, string Nonce);
/// <summary>
/// Each lookup is a string-keyed dictionary of loose values, while SelectedAccounts and Existing
/// hold lists of such entries.
/// </summary>
internal sealed record MedicaState(Dictionary<string, object> Customer, Dictionary<string, object> Sales, Dictionary<string, object> Material, Dictionary<string, object> Warehouse, Dictionary<string, object> Account, Dictionary<string, object> LinkedBank, Dictionary<string, object> Exemption, Dictionary<string, object> Template, List<Dictionary<string, object>> SelectedAccounts, List<Dictionary<string, object>> Existing);
internal sealed record MedicaPlan(MedicaState State, Dictionary<string, object> NewCustomer, Dictionary<string, object> NewSales, Dictionary<string, object> NewMaterial, MedicaNativePrice Price, ImportedRecordGraph Graph, string Number, string[] Errors, string[] Warnings)
{
	/// <summary>
	/// Version hashes the state, new records, price, number and errors but leaves out Graph and
	/// Warnings, so plans that differ only in those share a Version.
	/// </summary>
	internal string Version => IntegrationRecordValues.Hash(new { State, NewCustomer, NewSales, NewMaterial, Price, Number, Errors });
}

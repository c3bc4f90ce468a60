/*
 * Records describing a planned Dalbera Excel import: each resolved row with its customer,
 * material, sales, warehouse and invoice line, the number to assign, and the plan bundling lines,
 * errors and payment and company data.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record DalberaExcelResolved(DalberaExcelRow Row, DalberaExcelCard Customer, DalberaExcelCard Material, DalberaExcelCard Sales, Dictionary<string, object> Warehouse, SimpleImportedInvoiceLine Line);
internal sealed record DalberaExcelNumber(string Number, string Reference, int Module, int Operation, ErpNumberOption Template, bool CreateTemplate = false);
internal sealed record DalberaExcelPlan(DalberaExcelResolved[] Lines, string[] Errors, DalberaExcelNumber Number, Dictionary<string, object> Existing, Dictionary<string, object> Payment, Dictionary<string, object> Company)
{
	/// <summary>
	/// Computed by hashing the whole plan on every read and never cached.
	/// </summary>
	internal string Version => IntegrationRecordValues.Hash(this);
}

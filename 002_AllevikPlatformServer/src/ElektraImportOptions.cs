/*
 * A record of options for an import run, with defaults.
 */
namespace Allevik.Platform.Server;

internal sealed record ElektraImportOptions(string Department,int WarehouseId,int MaterialId,bool CreateCustomers=true,bool MatchSpecialCode=true,string AccountCode="120-01",bool ExtraTax=true,string ExtraTaxCode="0059",string Mode="invoice");

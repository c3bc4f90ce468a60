/*
 * Carries company, acting user, session scope and customer access into
 * ConstructionManufacturingStore.
 */
namespace Allevik.Platform.Server;

internal sealed record ConstructionManufacturingContext(string Company,int UserId,string UserName,string Scope,CustomerAccess Customers);

/*
 * Records that carry a KolayBi source invoice and a plan string, each tied to a scope and an
 * expiry time.
 */
namespace Allevik.Platform.Server;

using Allevik.Platform.Application;

internal sealed record KolayBiSourceTicket(string Scope,string Parameters,KolayBiInvoice Invoice,DateTime Expires,bool CreateCustomers=false);
internal sealed record KolayBiPlanTicket(string Source,string Plan,string Scope,DateTime Expires);

namespace Allevik.Platform.Server;

//internal command sent from handler to service for one confirmed import batch
internal sealed record ElektraImportCommand(string Scope, ElektraImportOptions Options, Application.ElektraRow[] Rows, string Version = "", bool Confirmed = false);

//short lived server secret that binds confirm buttons to one preview revision
internal sealed record ElektraImportTicket(string Scope, string Input, string Plan, DateTime Clock, string Nonce, DateTime Expires);

//one row after customer policy counterparty and shared invoice date were resolved
internal sealed record ElektraResolvedRow(Application.ElektraRow Source, Dictionary<string, object> Customer, Application.ElektraInvoiceDate Date, string Error = "");

//one invoice number group where every customer must share the same resolved policy and locked counterparty
internal sealed record ElektraResolvedGroup(ElektraResolvedRow[] Rows, Dictionary<string, object> Customer, bool Locked, string Error);

//complete import preview plan including material warehouse and payment choices
internal sealed record ElektraImportPlan
(
    ElektraResolvedRow[] Rows,
    ElektraResolvedGroup[] Groups,
    Dictionary<string, object> Material,
    Dictionary<string, object> Warehouse,
    Dictionary<string, object> Payment,
    string Stamp
);

/*
 * Defines immutable records for producer receipts: the context with its bank, currency, defaults
 * and permission switches, a merchant command with confirmation flags, and a price request.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using System.Security.Cryptography;
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed record ProducerReceiptContext(
    BankContext Bank, int CurrencyId, int TotalScale, bool Electronic,
    string DefaultDepartment, string DefaultWarehouse, Dictionary<string,object?> Company,
    bool CanEditPosted=false, bool CanHidden=false, int DocumentType=2, bool HidePrices=false)
{
    /// <summary>
    /// The default DocumentType 2 is neither Professional nor Sales; 10 is both, 5 only
    /// Professional.
    /// </summary>
    internal bool Professional=>DocumentType is 5 or 10; internal bool Sales=>DocumentType==10;
    /// <summary>
    /// Colon-joined user id, company id and company.
    /// </summary>
    internal string Scope=>Bank.UserId+":"+Bank.CompanyId+":"+Bank.Company;
}

internal sealed record ReceiptMerchantCommand(string Version,string Mode,bool SentConfirmed=false,bool ArchiveConfirmed=false,bool ControlConfirmed=false);

internal sealed record ProducerReceiptPriceRequest(int[] MaterialIds,DateTime Date,string Mode);

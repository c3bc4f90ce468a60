/*
 * Validates a customer list request and, only if every check passes, forwards it to the injected
 * reader with the search text trimmed; any failed check throws ArgumentException before the reader
 * is called.
 */
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application;

public sealed class CustomerQuery(ICustomerReader reader)
{
    public Task<CustomerPage> ExecuteAsync(
        CustomerListRequest request, CancellationToken cancellation)
    {
        if (request.Page is < 1 or > 100000 || request.PageSize is < 1 or > 100)
        {
            throw new ArgumentException("Sayfa veya sayfa boyutu geçersiz.");
        }
        // A null filter gives a null length, which compares false, so unset filters pass.
        if (new[] { request.Search, request.Code, request.Name, request.City, request.Usage,
            request.Sector, request.BeforeCode, request.AfterCode }.Any(x => x?.Length > 100))
        {
            throw new ArgumentException("Filtre en fazla 100 karakter olabilir.");
        }
        if (request.Status is not ("all" or "allactive" or "active" or "passive")
            || !CustomerListFilters.IsValid(request.Type))
        {
            throw new ArgumentException("Cari durum/tür filtresi geçersiz.");
        }
        if (request.TreeParent?.Length > 4000 || request.TreeChild?.Length > 4000)
        {
            throw new ArgumentException("Cari ağaç filtresi en fazla 4000 karakter olabilir.");
        }
        // A child tree filter is only accepted together with a parent filter.
        if (request.TreeMode is not ("usage" or "region")
            || (request.TreeChild != null && request.TreeParent == null))
        {
            throw new ArgumentException("Cari ağaç filtresi geçersiz.");
        }
        if (!GridFilters.Fields.ContainsKey(request.Sort))
        {
            throw new ArgumentException("Sıralama alanı desteklenmiyor.");
        }
        // The parse result is discarded; the reader still receives the raw Filters value.
        GridFilters.Parse(request.Filters);
        return reader.ReadAsync(request with { Search = request.Search?.Trim() }, cancellation);
    }
}

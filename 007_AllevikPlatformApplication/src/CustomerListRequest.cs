using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application;

/// <summary>
/// GET /api/cariler: search, paging, status and type, the list's text filters, grid filters (JSON),
/// code bounds, and the tree node chosen in the sidebar.
/// </summary>
public sealed record CustomerListRequest(string? Search = null, int Page = 1, int PageSize = 50, string Status = "all",
  string Type = "all", string? Usage = null, string? Sector = null, string Sort = "code", bool Descending = false,
  string? Code = null, string? Name = null, string? City = null, string? Filters = null, string? BeforeCode = null,
  string? AfterCode = null, string TreeMode = "usage", string? TreeParent = null, string? TreeChild = null);

/// <summary>
/// Reads one page of the customer list.
/// </summary>
public interface ICustomerReader
{
  Task<CustomerPage> ReadAsync(CustomerListRequest request, CancellationToken cancellation);
}

/*
 * Each class here is declared with an empty body and no partial modifier, so it has only the
 * members inherited from object. Being sealed, none can serve as a base class.
 */
namespace Allevik.Platform.Server;

// Product, stock, order and sales services the server registers.
internal sealed class ProductQueryExecutor;
internal sealed class ProductImageApi;
internal sealed class ProductFileApi;
internal sealed class PriceChangeApi;
internal sealed class UnitOfMeasureService;
internal sealed class InventoryBalanceService;
internal sealed class OrderSourceService;
internal sealed class PosSalePosting;
internal sealed class WarehouseCollectionBulkPostingApi;
internal sealed class PurchaseOrderJobRunner;
internal sealed class PurchaseOrderApi;
internal sealed class PurchaseOrderCreateService;
internal sealed class PurchaseOrderGenerationWorker;

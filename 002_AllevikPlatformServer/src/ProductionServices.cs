/*
 * Declares five sealed production classes with no members; each is only a named type here.
 */
namespace Allevik.Platform.Server;

// Production services the server registers.
internal sealed class ProductionResolver;
internal sealed class ProductionOperationResourceMaintenance;
internal sealed class ProductionWorkOrderListSource;
internal sealed class ProductionWorkOrderSerialRules;
internal sealed class ProductionComponentTemplateExcel;

/*
 * Declares a set of empty sealed classes in the server namespace. None of them has members, fields
 * or constructors here, so the code shown gives each type only its name and no behaviour.
 */
namespace Allevik.Platform.Server;

// Services the server registers for its screens.
internal sealed class AllevikPlatformUpdateService;
/// <summary>
/// Each declaration is a class with no body; being sealed and internal, none can be derived from,
/// and none is visible outside this assembly.
/// </summary>
internal sealed class LocalAccessSecret;
internal sealed class ErpCredentialProtector;
internal sealed class CompanyAuthorizationService;
internal sealed class ContractBackupService;
internal sealed class CariCustomerOptions;
internal sealed class CariCustomerTransactions;
internal sealed class DefinitionCrud;
internal sealed class ErpPartnerAccountsApi;
internal sealed class SupportToolsService;
internal sealed class VehicleServiceDocumentApi;
internal sealed class SalesSignonService;
internal sealed class BarBowlApi;
internal sealed class ReportTemplateService;
internal sealed class ReportTemplateEditor;
internal sealed class CustomerElectronicLabelService;
internal sealed class DocumentCaptureService;
internal sealed class FieldTrafficOpenRouteClient;
internal sealed class SmsExcelApi;
internal sealed class UserFailedLoginMaintenance;
internal sealed class MembershipAccountApi;
internal sealed class PrintProfiles;
internal sealed class WebSideMenuService;

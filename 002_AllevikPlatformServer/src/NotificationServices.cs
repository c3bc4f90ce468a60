/*
 * Declares twelve internal sealed classes for the notification, bell, web push, cash and vehicle
 * service names. None has a field, property or method, so each one is only a type that cannot be
 * derived from.
 */
namespace Allevik.Platform.Server;

// Notification, bell and web push services the server registers.
internal sealed class BellAdminService;
internal sealed class BellNotificationStateService;
internal sealed class NotificationDeliveryService;
internal sealed class WebErpNotificationSender;
internal sealed class WebCashHealthCheck;
internal sealed class WebVehicleServiceNotificationSender;
internal sealed class DailyCashNotificationWorker;
internal sealed class VehicleServiceNotificationWorker;
internal sealed class LowBalanceAlertNotifier;
internal sealed class WebPushOpinionSettings;
internal sealed class WebPushOpinionSender;
internal sealed class WebPushHealth;

/*
 * Holds sales and purchase access, company visibility flags and the current user id.
 */
namespace Allevik.Platform.Server;

internal sealed record StockAvailabilityAccess(CustomerAccess Sales, CustomerAccess Purchases, bool OwnOnly, bool HideMobile, int UserId);

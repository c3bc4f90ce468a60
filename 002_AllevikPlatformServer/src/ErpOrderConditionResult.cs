/*
 * Holds a result pairing an array of decimal discounts with a payment string.
 */
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;
internal sealed record ErpOrderConditionResult(decimal[] Discounts, string Payment);

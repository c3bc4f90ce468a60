/*
 * Record grouping a year, month, three number strings and a From–To span.
 */
using System;

namespace Allevik.Platform.Application
{
    public sealed record LedgerPeriod(int Year, int Month, string Number, string JournalNumber, string GeneralNumber, DateOnly From, DateOnly To);
}

/*
 * Derives the status a cheque movement leads to and orders two movements in time. Expected prefers
 * a stored value, then decides by type, then by operation.
 */
using System;

namespace Allevik.Platform.Application
{
    public static class ChequeMovementStateRules
    {
        /// <summary>
        /// A non-null storedNext wins. Otherwise types 1/11 give 0 and 2/12 give 1; for other types
        /// operation 3 gives 2 with collateral and 3 without, and unknown operations give 0.
        /// </summary>
        public static int Expected(int type, int operation, bool collateral, int? storedNext)
            => storedNext ?? type switch
            {
                1 or 11 => 0,
                2 or 12 => 1,
                _ => operation switch
                {
                    1 or 4 => 8,
                    2 => 9,
                    3 => collateral ? 2 : 3,
                    5 => 4,
                    6 or 7 => 0,
                    8 => 7,
                    _ => 0
                }
            };

        /// <summary>
        /// Compares by date and breaks ties by id; if either date is missing, only the ids count.
        /// With equal dates, Later(5, d, 7, d) is true.
        /// </summary>
        public static bool Later(int id, DateTime? date, int otherId, DateTime? otherDate)
            => date == null || otherDate == null
                ? otherId > id
                : otherDate > date || otherDate == date && otherId > id;
    }
}

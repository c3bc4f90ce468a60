/*
 * Checks whether a report filter asks for the cheque/note list, and maps its type to a program
 * code and a card type. Validate runs the general report checks first. It then rejects any status
 * or sort choice outside the allowed values, and any filter field that does not belong to this
 * report.
 */
using System;
using System.Linq;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application
{
    public static class ChequeListReportRules
    {
        /// <summary>
        /// Accepted status codes. The array's length also caps how many statuses one filter may
        /// carry.
        /// </summary>
        public static readonly int[] Statuses = { 0, 1, 2, 3, 4, 5, 8, 9 };

        public static bool IsMode(int module, int type)
            => module == 6 && (type is 1 or 2 or 7 or 8);

        public static string Program(int type) => type switch
        {
            1 => "4-3-4",
            2 => "4-3-5",
            7 => "4-3-17",
            8 => "4-3-18",
            _ => throw new ArgumentException("Çek/senet listesi rapor modu geçersiz.")
        };

        public static bool IsNote(int type) => type is 7 or 8;

        /// <summary>
        /// Types 7 and 8 map to card types 1 and 2, and types 1 and 2 pass through unchanged; for
        /// example, 8 gives 2.
        /// </summary>
        public static int CardType(int type) => IsNote(type) ? type - 6 : type;

        public static void Validate(ReportPrintFilter f)
        {
            ReportPrintRules.Validate(f);
            // Statuses must be non-null, taken from Statuses and free of duplicates, though an
            // empty array passes. Sort accepts only 0 or 1.
            if (!IsMode(f.Module, f.Type) || f.ChequeSort is not 0 and not 1
                || f.ChequeStatuses == null || f.ChequeStatuses.Length > Statuses.Length
                || f.ChequeStatuses.Any(s => !Statuses.Contains(s))
                || f.ChequeStatuses.Distinct().Count() != f.ChequeStatuses.Length)
                throw new ArgumentException("Çek/senet durumları ve sıralama seçimi geçersiz.");

            // Every unrelated filter must be at its default. RiskIncludeDispatch is the exception
            // and must be true, so a filter that leaves it false fails here.
            if (f.Balance != null || f.ChequeIds is { Length: > 0 } || f.MobileCollectionIds != null
                || f.MobileAverageDue || f.DocumentId != 0 || f.CustomerId != 0
                || f.CashIds is { Length: > 0 } || f.MaterialIds is { Length: > 0 } || f.ProjectIds is { Length: > 0 }
                || f.Departments is { Length: > 0 } || f.InvoiceIds is { Length: > 0 } || f.InvoiceKind != null
                || f.OpenAccounts != null || f.PendingOnly || f.Year != 0 || f.Month != 0
                || f.Minimum != 0 || f.RiskToken != null || f.RiskNoFrom != null || f.RiskNoTo != null
                || f.RiskDetailId != 0 || f.RiskOrderId != 0 || f.RiskLive || f.RiskUnboundedFrom
                || f.RiskUnboundedTo || !f.RiskIncludeDispatch)
                throw new ArgumentException("Çek/senet listesinde yalnız vade, çek/senet durumu, belge görünümü ve sıralama filtreleri kullanılabilir.");
        }
    }
}

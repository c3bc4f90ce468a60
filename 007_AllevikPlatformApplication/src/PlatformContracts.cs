/*
 * Defines the records for billing and deleting service contract invoices, the validation and
 * schedule rules for contracts, and expense category lists loaded once from an embedded JSON
 * resource. The rule methods reject bad input by throwing ArgumentException with a user-facing
 * message. Periods lazily yields the due dates for a period type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Allevik.Platform.Application
{
    public sealed record ServiceContractBilling(
        string Scope,
        int Id,
        string Version,
        int[] PeriodIds,
        string Description,
        string LineDescription,
        bool Hidden = false,
        DateTime? InvoiceDate = null,
        GeneratedSalesConfirmations Confirmations = null);

    public sealed record ServiceContractInvoiceDelete(
        string Scope,
        int Id,
        string Version,
        int PeriodId,
        string InvoiceVersion,
        bool Confirmed,
        bool StockWarningConfirmed = false);

    public static class ServiceContractRules
    {
        public static readonly string[] Types = ["Hizmet Sözleşmesi", "Bakım Sözleşmesi", "Serbest Sözleşme"];
        public static readonly string[] States = ["Yeni Sözleşme Taslak", "Onaylandı", "Onaylanmadı", "Kapandı"];
        public static readonly string[] PeriodTypes = ["Günlük", "Haftalık", "Aylık", "Diğer", "4 Aylık", "6 Aylık", "Yıllık"];

        public static void Validate(ServiceContractMaintenance input)
        {
            if (input.PersonnelId <= 0)
                throw new ArgumentException("Teknisyen seçiniz.");
            // CompletedAt is checked only when the task is completed and a date is set. 1753 is
            // the first year SQL Server's datetime type accepts.
            if (input.Completed && input.CompletedAt is { } value && value.Year < 1753)
                throw new ArgumentException("Tamamlanma tarihi SQL tarih aralığında olmalıdır.");
        }

        /// <summary>
        /// Nothing runs until the result is enumerated, including the unsupported-type check. Type
        /// 3 yields special's date part. Types 4 to 6 step by 4, 6 or 12 months. Types 0 to 2 walk
        /// every day from from to to, inclusive.
        /// </summary>
        public static IEnumerable<DateTime> Periods(DateTime from, DateTime to, int type, int value, DateTime special)
        {
            if (type == 3)
            {
                yield return special.Date;
                yield break;
            }
            if (type is >= 4 and <= 6)
            {
                var months = type == 4 ? 4 : type == 5 ? 6 : 12;
                // Counts calendar months and ignores days. For example, 15 Jan to 20 Dec of one
                // year gives 11, so type 5 yields once: 15 Jul.
                var count = (to.Month - from.Month) + 12 * (to.Year - from.Year);
                if (count < months)
                {
                    // A span shorter than one step still yields one date: to, with its time kept.
                    yield return to;
                    yield break;
                }
                for (var i = 1; i <= count / months; i++)
                    yield return from.AddMonths(i * months);
                yield break;
            }
            if (type is < 0 or > 6)
                throw new ArgumentException("Peryot türü desteklenmiyor. Desteklenen bir tür seçiniz.");
            for (var date = from; date <= to; date = date.AddDays(1))
            {
                // Type 1 uses DayOfWeek numbering, where Sunday is 0. With type 2 and value 31,
                // shorter months fall back to their last day, e.g. 28 Feb 2023.
                if (type == 0
                    || (type == 1 && (int)date.DayOfWeek == value)
                    || (type == 2 && (date.Day == value || (DateTime.DaysInMonth(date.Year, date.Month) < value && date.Day == DateTime.DaysInMonth(date.Year, date.Month)))))
                    yield return date;
                // Stops before AddDays would step past DateTime.MaxValue and throw.
                if (date.Date == DateTime.MaxValue.Date)
                    break;
            }
        }

        public static void Validate(ServiceContractSave input)
        {
            if (input.CustomerId <= 0 || input.From.Year < 1753 || input.To.Year < 1753 || input.From.Date == new DateTime(1900, 1, 1) || input.To.Date == new DateTime(1900, 1, 1))
                throw new ArgumentException("Cari hesap ve sözleşme tarihlerini kontrol edin.");
            if (input.Lines == null || input.Lines.Any(l => l.MaterialId <= 0))
                throw new ArgumentException("Sözleşme kalemlerini kontrol edin.");
            // Lines with an Id of 0 or less are left out of this check.
            if (input.Lines.Where(l => l.Id > 0).GroupBy(l => l.Id).Any(g => g.Count() > 1))
                throw new ArgumentException("Sözleşme kalemi yinelenemez.");
        }
    }

    public static class ServiceExpenseCategories
    {
        public const string OpexType = "Operasyonel Giderler(Opex)";
        public const string CapexType = "Yatırım Giderleri (Capex)";

        public static IReadOnlyList<string> Existing { get; }
        public static IReadOnlyList<string> All { get; }

        /// <summary>
        /// Runs once, on first use of the class. A missing resource or key throws here and surfaces
        /// as TypeInitializationException.
        /// </summary>
        static ServiceExpenseCategories()
        {
            using var stream = typeof(ServiceExpenseCategories).Assembly.GetManifestResourceStream("Allevik.ServiceExpenseCategories.json")
                ?? throw new InvalidOperationException("Hizmet gider kategorileri eksik.");
            using var document = System.Text.Json.JsonDocument.Parse(stream);
            static string[] Read(string key, System.Text.Json.JsonDocument document)
            {
                var root = document.RootElement;
                var items = root.GetProperty(key);
                return [.. items.EnumerateArray().Select(v => v.GetString())];
            }
            Existing = Array.AsReadOnly(Read("existing", document));
            // Keeps the order existing, then opex, then capex, and keeps duplicates across the
            // lists.
            All = Array.AsReadOnly<string>([.. Existing, .. Read("opex", document), .. Read("capex", document)]);
        }
    }

    public sealed record ServiceSettingField(string Field, string Title, string Group, string Type = "text");
}

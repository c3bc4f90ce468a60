using System;
using System.Collections.Generic;
using System.Globalization;
using static Allevik.Platform.Application.Medica.CollectionIntegrationModel;

namespace Allevik.Platform.Application
{
    public sealed record MedicaCollectionMoney(decimal Paid, decimal Exchanged, decimal Rate,
        int Currency);
    public static class MedicaCollectionRules
    {
        private static string S(IReadOnlyDictionary<string, object?> row, string field) =>
            Convert.ToString(row.GetValueOrDefault(field), CultureInfo.InvariantCulture) ?? "";
        /// <summary>
        /// Missing, null and DBNull all read as 0, and other values are converted with the
        /// invariant culture.
        /// </summary>
        private static decimal N(IReadOnlyDictionary<string, object?> row, string field) =>
            row.GetValueOrDefault(field) is null or DBNull ? 0
                : Convert.ToDecimal(row[field], CultureInfo.InvariantCulture);

        public static MedicaCollectionMoney Money(MedicaDocument doc)
        {
            Root source = doc.Collection ?? throw new ArgumentException(
                "Medica tahsilat bilgisi eksik.");
            // Signs are dropped, so refunds yield the same positive amounts and rate.
            var exchanged = Math.Abs(source.ExchangedAmount);
            var paid = Math.Abs(source.PaidAmount);
            decimal rate;
            try
            {
                // For example, paid 100 and exchanged 3250 give a rate of 32.5. A zero paid amount
                // throws DivideByZeroException, which is an ArithmeticException, so the rate falls
                // back to 1.
                rate = exchanged / paid;
            }
            catch (ArithmeticException)
            {
                rate = 1;
            }
            return new MedicaCollectionMoney(paid, exchanged, rate,
                MedicaNativeRules.DovizTuruGetir(source.Currency?.IsoCode));
        }
    }
}

using System;

namespace Allevik.Platform.Application.Medica;
/// <summary>
/// Container of the collection (payment) records, named through it like TreatmentIntegrationModel.
/// </summary>
public class CollectionIntegrationModel
{
    /// <summary>
    /// One collection (payment) record as Medica's GetAllCollections returns it.
    /// </summary>
    public class Root
    {
        public long Id { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// PaidAmount is in Currency; ExchangedAmount is the same payment in the clinic's currency.
        /// </summary>
        public decimal PaidAmount { get; set; }
        public decimal ExchangedAmount { get; set; }
        public Currency? Currency { get; set; }
        public PaymentType? PaymentType { get; set; }
        public PaymentType? ReturnPaymentType { get; set; }
        public Patient? Patient { get; set; }
        public User? CreatedByUser { get; set; }
    }

    public class Currency
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? IsoCode { get; set; }
    }

    public class PaymentType
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    public class Patient
    {
        public long Id { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? FullName { get; set; }
        public string? Email { get; set; }
    }

    public class User
    {
        public long Id { get; set; }
        public string? FullName { get; set; }
    }
}

/*
 * Plain data classes, nested inside TreatmentIntegrationModel, that give the shape of one
 * treatment record and everything it links to. That covers the clinic operation performed, its
 * status, prices in one or more currencies, the assigned staff member, the treatment plan with its
 * patient, and the session. None of the classes has behaviour, and every property is a public
 * get/set, so whatever builds or deserializes the graph fills it in. Reference-typed members are
 * nullable and may be missing, while value-typed ones such as dates, ids and amounts fall back to
 * their defaults when not set.
 */
using System;
using System.Collections.Generic;

namespace Allevik.Platform.Application.Medica;
public class TreatmentIntegrationModel
{
    /// <summary>
    /// Wrapper holding one nullable string, Data; no member here converts it into a RootObject.
    /// </summary>
    public class Root
    {
        public string? Data { get; set; }
    }

    /// <summary>
    /// One treatment line that points to its plan twice, by TreatmentPlanId and by the nested
    /// TreatmentPlan object, and no code here keeps the two in step.
    /// </summary>
    public class RootObject
    {
        public long Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public long TreatmentPlanId { get; set; }
        public ClinicOperation? ClinicOperation { get; set; }
        public Status? Status { get; set; }
        public decimal RawPrice { get; set; }
        public Currency? RawCurrency { get; set; }
        public decimal ProgressPaymentAmount { get; set; }
        public Currency? Currency { get; set; }
        /// <summary>
        /// A plain int, so a record with no target tooth reads as 0 rather than null.
        /// </summary>
        public int TargetTooth { get; set; }
        public decimal ExchangedAmount { get; set; }
        /// <summary>
        /// Not nullable, so a record that is not completed still carries a value, DateTime.MinValue
        /// when nothing set it.
        /// </summary>
        public DateTime CompletedAt { get; set; }
        public Assignee? Assignee { get; set; }
        public bool Deleted { get; set; }
        public bool UssSend { get; set; }
        public TreatmentPlan? TreatmentPlan { get; set; }
        public TreatmentSession? TreatmentSession { get; set; }
    }

    public class ClinicOperation
    {
        public long Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public decimal Price { get; set; }
        public string? TrName { get; set; }
        public string? Name { get; set; }
        public string? EnName { get; set; }
        public Currency? Currency { get; set; }
        public int DefaultDuration { get; set; }
        public bool Active { get; set; }
        public string? ClassName { get; set; }
        public decimal Kdv { get; set; }
        public bool Favorite { get; set; }
        public bool Reportable { get; set; }
        public string? SutCode { get; set; }
        public string? SutName { get; set; }
        public OperationGroup? OperationGroup { get; set; }
        public string? Region { get; set; }
        public string? IconShape { get; set; }
        public string? IconColor { get; set; }
        public string? IconText { get; set; }
        /// <summary>
        /// Both maps are keyed by string and may be null; indexing on a key that is absent throws
        /// KeyNotFoundException, while TryGetValue does not.
        /// </summary>
        public Dictionary<string, string>? LanguageMap { get; set; }
        public Dictionary<string, string>? ProformaDescriptionMap { get; set; }
    }

    public class Currency
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public decimal Factor { get; set; }
        public string? Symbol { get; set; }
        public string? IsoCode { get; set; }
    }

    public class Status
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
    }

    public class OperationGroup
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
    }

    public class Assignee
    {
        public long Id { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public string? NationalId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public decimal PremiumPercentage { get; set; }
        public List<List<string>>? AvailableHours { get; set; }
        public List<List<string>>? DisableHours { get; set; }
        /// <summary>
        /// Per-day overrides keyed by string; each CustomWorkDay holds flat string lists, one level
        /// shallower than the AvailableHours and DisableHours lists above.
        /// </summary>
        public Dictionary<string, CustomWorkDay>? CustomWorkDay { get; set; }
        public List<object>? BusinessHours { get; set; }
        public string? OaAvailableHours { get; set; }
        public string? OaDisableHours { get; set; }
        public string? UssTcKn { get; set; }
        public bool Enabled { get; set; }
        public Position? Position { get; set; }
        public long ClinicId { get; set; }
        public string? FullName { get; set; }
    }

    public class CustomWorkDay
    {
        public List<string>? AvailableHours { get; set; }
        public List<string>? DisableHours { get; set; }
    }

    public class Position
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    public class TreatmentPlan
    {
        public long Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public Assignee? Assignee { get; set; }
        public Patient? Patient { get; set; }
        public string? Title { get; set; }
        public bool Active { get; set; }
        public bool Diagnosis { get; set; }
        public bool IsLocked { get; set; }
        public long ClinicId { get; set; }
    }

    public class Patient
    {
        public long Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public string? CountryCode { get; set; }
        public string? Nationality { get; set; }
        public string? CommunicationLanguage { get; set; }
        /// <summary>
        /// Unlike the created and updated stamps, these two dates are nullable, so a patient with
        /// no last appointment or birth date stays null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? LastAppointment { get; set; }
        public string? NationalId { get; set; }
        public DateTime? BirthDate { get; set; }
        public long IndividualId { get; set; }
        public bool GdprApproved { get; set; }
        public string? ReferenceName { get; set; }
        public string? Relative1PhoneNumber { get; set; }
        public decimal Balance { get; set; }
        public decimal PaidAmount { get; set; }
        public string? FullName { get; set; }
    }

    /// <summary>
    /// Reuses Status and Assignee, so a session's status and staff member have the same shape as
    /// those on the treatment line itself.
    /// </summary>
    public class TreatmentSession
    {
        public long Id { get; set; }
        public DateTime StartDate { get; set; }
        public Status? Status { get; set; }
        public Assignee? Assignee { get; set; }
    }
    /// <summary>
    /// Values run from 1 to 5, so default(TreatmentStatus) is 0 and names no member; each member
    /// carries a Turkish display text in a DescriptionAttribute, which is only reachable through
    /// reflection.
    /// </summary>
    public enum TreatmentStatus
    {
        [System.ComponentModel.Description("Tamamlandı")] Done = 1,
        [System.ComponentModel.Description("Bekleniyor")] Waiting = 2,
        [System.ComponentModel.Description("İptal Oldu")] Canceled = 3,
        [System.ComponentModel.Description("Randevu Bekleniyor")] AppointmentWaiting = 4,
        [System.ComponentModel.Description("Randevu Alındı")] AppointmentCreated = 5
    }
}

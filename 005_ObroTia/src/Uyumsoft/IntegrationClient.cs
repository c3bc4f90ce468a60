using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Serialization;

namespace ObroTia.Uyumsoft {


    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class Response {
        public bool IsSucceded { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class FlagResponse : Response {
        public bool Value { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class UserAliasses {
        public string[] ReceiverboxAliases { get; set; }
        public string[] SenderboxAliases { get; set; }
        public string[] DespatchReceiverboxAliases { get; set; }
        public string[] DespatchSenderboxAliases { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class UserAliassesResponse : Response {
        public UserAliasses Value { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceStatusWithLog {
        public string InvoiceId { get; set; }
        public string Status { get; set; }
        public string StatusCode { get; set; }
        public string EnvelopeStatusCode { get; set; }
        public string Message { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceStatusWithLogResponse : Response {
        public InvoiceStatusWithLog[] Value { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DocumentResponseStatusInfo {
        public string InvoiceId { get; set; }
        public string Status { get; set; }
        public string StatusCode { get; set; }
        public string Message { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DocumentResponseStatusResponse : Response {
        public DocumentResponseStatusInfo[] Value { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public enum DocumentResponseStatus {
        Accepted,
        Rejected,
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DocumentResponseInfo {
        public string InvoiceId { get; set; }
        public DocumentResponseStatus ResponseStatus { get; set; }
        public string Reason { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceData {
        public byte[] Data { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceDataResponse : Response {
        public InvoiceData Value { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxInvoiceListQueryModel {
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public DateTime? CreateStartDate { get; set; }
        public DateTime? CreateEndDate { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceListItemBase {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxInvoiceListItem : InvoiceListItemBase {
        public string InvoiceId { get; set; }
        public string DocumentId { get; set; }
        public string ExecutionDate { get; set; }
        public string TargetTcknVkn { get; set; }
        public string TargetTitle { get; set; }
        public string TypeCode { get; set; }
        public string DocumentCurrencyCode { get; set; }
        public string PayableAmount { get; set; }
        public string TaxExclusiveAmount { get; set; }
        public string TaxTotal { get; set; }
        public string ExchangeRate { get; set; }
        public string Message { get; set; }
        public string CreateDateUtc { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxInvoiceList {
        public InboxInvoiceListItem[] Items { get; set; }
        public int TotalPages { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxInvoiceListResponse : Response {
        public InboxInvoiceList Value { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceIdentity {
        public string Id { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceIdentitiesResponse : Response {
        public InvoiceIdentity[] Value { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")]
    public partial class InvoiceType {
        [XmlAnyElement] public XmlElement[] Any { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class CustomerInfo {
        public string Alias { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public enum InvoiceScenarioChoosen {
        Automated,
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public enum InvoiceDeliveryType {
        ELECTRONIC,
        PHYSICAL,
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InternetSalesInformation {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class EArchiveInvoiceInformation {
        public InvoiceDeliveryType DeliveryType { get; set; }
        public InternetSalesInformation InternetSalesInfo { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceInfo {
        public InvoiceType Invoice { get; set; }
        public CustomerInfo TargetCustomer { get; set; }
        public EArchiveInvoiceInformation EArchiveInvoiceInfo { get; set; }
        public InvoiceScenarioChoosen Scenario { get; set; }
        public string LocalDocumentId { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public enum AliasType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class AmountType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class BinaryObjectType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class BinaryRequestData {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class ByteArrayResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class CloneInvoiceServiceResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class CodeType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DateResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DateType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class EArchiveCancelInvoiceContext {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class EntityBase {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class EnvelopeResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class FileUploadRequest {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class IdentifierType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxInvoiceQueryModel {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class IndicatorType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceGtbInfoResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceQueryModel {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceStatusResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoiceViewResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoicesDataResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InvoicesResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class LogRecordItem {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class MeasureType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class NumericType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class OutboxInvoiceListQueryModel {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class OutboxInvoiceListResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class PagedQueryContext {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class QuantityType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class QueueInvoiceNotificationRequest {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class ResponseOfWhoAmIInfo {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class StringElementResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class StringResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class SummaryReportResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class SystemUserFilterContext {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class SystemUsersResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class TextType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class TimeType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public enum XsltViewType {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class IntegrationClient : ClientBase<IIntegration> {

        public IntegrationClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public FlagResponse IsEInvoiceUser(string vknTckn, string alias) {
            return base.Channel.IsEInvoiceUser(vknTckn, alias);
        }

        public UserAliassesResponse GetUserAliasses(string vknTckn) {
            return base.Channel.GetUserAliasses(vknTckn);
        }

        public InboxInvoiceListResponse GetInboxInvoiceList(InboxInvoiceListQueryModel query) {
            return base.Channel.GetInboxInvoiceList(query);
        }

        public InvoiceDataResponse GetInboxInvoiceData(string invoiceId) {
            return base.Channel.GetInboxInvoiceData(invoiceId);
        }

        public FlagResponse SendDocumentResponse(DocumentResponseInfo[] responses) {
            return base.Channel.SendDocumentResponse(responses);
        }

        public DocumentResponseStatusResponse QueryDocumentResponseStatus(string[] invoiceIds) {
            return base.Channel.QueryDocumentResponseStatus(invoiceIds);
        }

        public InvoiceDataResponse GetOutboxInvoiceData(string invoiceId) {
            return base.Channel.GetOutboxInvoiceData(invoiceId);
        }

        public InvoiceIdentitiesResponse SendInvoice(InvoiceInfo[] invoices) {
            return base.Channel.SendInvoice(invoices);
        }

        public InvoiceStatusWithLogResponse GetInboxInvoiceStatusWithLogs(string[] invoiceIds) {
            return base.Channel.GetInboxInvoiceStatusWithLogs(invoiceIds);
        }

        public InvoiceStatusWithLogResponse GetOutboxInvoiceStatusWithLogs(string[] invoiceIds) {
            return base.Channel.GetOutboxInvoiceStatusWithLogs(invoiceIds);
        }

        public InvoiceDataResponse GetInboxInvoicePdf(string invoiceId) {
            return base.Channel.GetInboxInvoicePdf(invoiceId);
        }

        public InvoiceDataResponse GetOutboxInvoicePdf(string invoiceId) {
            return base.Channel.GetOutboxInvoicePdf(invoiceId);
        }
    }

}

using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Serialization;

namespace ObroTia.UyumsoftDespatch {


    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class Response {
        public bool IsSucceded { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DespatchIdentitiesResponse : Response {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2")]
    public partial class DespatchAdviceType {
        [XmlAnyElement] public XmlElement[] Any { get; set; }
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DespatchInfo {
        public DespatchAdviceType DespatchAdvice { get; set; }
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
    public partial class ClonedDespatchServiceResponse {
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
    public partial class DespatchListItemBase {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DespatchListItemLineBase {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DespatchResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DespatchStatusResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DespatchStatusWithLogResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DespatchViewResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DespatchesDataResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class DespatchesResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class EntityBase {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class FlagResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class IdentifierType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxDespatchListQueryModel {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxDespatchListResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxDespatchQueryModel {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxReceiptAdviceDataResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxReceiptAdviceListQueryModel {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxReceiptAdviceListResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxReceiptAdviceQueryModel {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class InboxReceiptAdvicesResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class IndicatorType {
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
    public partial class OutboxDespatchListQueryModel {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class OutboxDespatchListResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class OutboxDespatchQueryModel {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class PagedQueryContext {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class PdfDataResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class QuantityType {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class ReceiptAdviceIdentitiesResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class ReceiptAdviceInfo {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class ReceiptAdviceStatusResponse {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class ReceiptAdviceTypeInfo {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class ReceiptAdviceViewContext {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class StringResponse {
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
    public partial class UblTransformationRequest {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class UserAliassesResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class DespatchIntegrationClient : ClientBase<IDespatchIntegration> {

        public DespatchIntegrationClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public DespatchIdentitiesResponse SendDespatch(DespatchInfo[] despatches) {
            return base.Channel.SendDespatch(despatches);
        }
    }

}

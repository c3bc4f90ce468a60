using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.EAdisyonWS {

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://ereceiptservice.entegrator.com/")]
    public partial class InputDocument {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string xmlContent { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string documentUUID { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string documentId { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string documentDate { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string localId { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string destinationUrn { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://ereceiptservice.entegrator.com/")]
    public partial class EntResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string code { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string explanation { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://ereceiptservice.entegrator.com/")]
    public partial class ResponseDocument {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string document_uuid { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string document_id { get; set; }
        [XmlElement("document_content", Form = XmlSchemaForm.Unqualified)] public byte[] document_content { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string state_code { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string state_explanation { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string destination_title { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string envelope_uuid { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string taxExlusiveAmount { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string taxInclusiveAmount { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string invoice_total { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string document_profile { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string response_validation_state { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string response_code { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string response_document_uuid { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string cancelled { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://ereceiptservice.entegrator.com/")]
    public partial class DocumentQueryResponse {
        [XmlElement("documents", Form = XmlSchemaForm.Unqualified)] public ResponseDocument[] documents { get; set; }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendReceipt", WrapperNamespace = "http://ereceiptservice.entegrator.com/", IsWrapped = true)]
    public partial class sendReceiptRequest {
        [MessageBodyMember(Namespace = "http://ereceiptservice.entegrator.com/", Order = 0)]
        [XmlElement("documents")]
        public InputDocument[] documents;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendReceiptResponse", WrapperNamespace = "http://ereceiptservice.entegrator.com/", IsWrapped = true)]
    public partial class sendReceiptResponse {
        [MessageBodyMember(Namespace = "http://ereceiptservice.entegrator.com/", Order = 0)]
        [XmlElement("return")]
        public EntResponse[] @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "updateReceipt", WrapperNamespace = "http://ereceiptservice.entegrator.com/", IsWrapped = true)]
    public partial class updateReceiptRequest {
        [MessageBodyMember(Namespace = "http://ereceiptservice.entegrator.com/", Order = 0)]
        [XmlElement("documents")]
        public InputDocument[] documents;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "updateReceiptResponse", WrapperNamespace = "http://ereceiptservice.entegrator.com/", IsWrapped = true)]
    public partial class updateReceiptResponse {
        [MessageBodyMember(Namespace = "http://ereceiptservice.entegrator.com/", Order = 0)]
        [XmlElement("return")]
        public EntResponse[] @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryReceipt", WrapperNamespace = "http://ereceiptservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryReceiptRequest {
        [MessageBodyMember(Namespace = "http://ereceiptservice.entegrator.com/", Order = 0)]
        public string paramType;
        [MessageBodyMember(Namespace = "http://ereceiptservice.entegrator.com/", Order = 1)]
        public string parameter;
        [MessageBodyMember(Namespace = "http://ereceiptservice.entegrator.com/", Order = 2)]
        public string withXML;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryReceiptResponse", WrapperNamespace = "http://ereceiptservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryReceiptResponse {
        [MessageBodyMember(Namespace = "http://ereceiptservice.entegrator.com/", Order = 0)]
        public DocumentQueryResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendSignedReceiptRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendSignedReceiptResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendReceiptWithoutIdRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendReceiptWithoutIdResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendReceiptWithoutIdAndUuidRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendReceiptWithoutIdAndUuidResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryReceiptWithLocalIdRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryReceiptWithLocalIdResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryReceiptWithReferenceCodeRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryReceiptWithReferenceCodeResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryReceiptsWithReceivedDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryReceiptsWithReceivedDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryReceiptsWithDocumentDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryReceiptsWithDocumentDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryReceiptsWithGUIDListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryReceiptsWithGUIDListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getReceiptIdAndDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getReceiptIdAndDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getCustomerCreditCountRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getCustomerCreditCountResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getCustomerCreditSpaceRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getCustomerCreditSpaceResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setDocumentFlagRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setDocumentFlagResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getPrefixListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getPrefixListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetXsltListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetXsltListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class UploadXsltRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class UploadXsltResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setPrefixStatusListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setPrefixStatusListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class SetDefaultXsltRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class SetDefaultXsltResponse {
    }
    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://ereceiptservice.entegrator.com/")]
    public partial class PrefixCode {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class EReceiptWSClient : ClientBase<EReceiptWS> {

        public EReceiptWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public EntResponse[] sendReceipt(InputDocument[] documents) {
            return base.Channel.sendReceipt(new sendReceiptRequest { documents = documents }).@return;
        }

        public EntResponse[] updateReceipt(InputDocument[] documents) {
            return base.Channel.updateReceipt(new updateReceiptRequest { documents = documents }).@return;
        }

        public DocumentQueryResponse QueryReceipt(string paramType, string parameter, string withXML) {
            return base.Channel.QueryReceipt(new QueryReceiptRequest { paramType = paramType, parameter = parameter, withXML = withXML }).@return;
        }

    }
}

using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.EArchiveVoucherWS {

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://earchivevoucherservice.entegrator.com/")]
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
    [XmlType(Namespace = "http://earchivevoucherservice.entegrator.com/")]
    public partial class EntResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string code { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string explanation { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://earchivevoucherservice.entegrator.com/")]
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
    [XmlType(Namespace = "http://earchivevoucherservice.entegrator.com/")]
    public partial class DocumentQueryResponse {
        [XmlElement("documents", Form = XmlSchemaForm.Unqualified)] public ResponseDocument[] documents { get; set; }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendMMRequest", WrapperNamespace = "http://earchivevoucherservice.entegrator.com/", IsWrapped = true)]
    public partial class sendMMRequest {
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 0)]
        [XmlElement("documents")]
        public InputDocument[] documents;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendMMResponse", WrapperNamespace = "http://earchivevoucherservice.entegrator.com/", IsWrapped = true)]
    public partial class sendMMResponse {
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 0)]
        [XmlElement("return")]
        public EntResponse[] @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "updateMMRequest", WrapperNamespace = "http://earchivevoucherservice.entegrator.com/", IsWrapped = true)]
    public partial class updateMMRequest {
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 0)]
        [XmlElement("documents")]
        public InputDocument[] documents;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "updateMMResponse", WrapperNamespace = "http://earchivevoucherservice.entegrator.com/", IsWrapped = true)]
    public partial class updateMMResponse {
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 0)]
        [XmlElement("return")]
        public EntResponse[] @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "cancelMMRequest", WrapperNamespace = "http://earchivevoucherservice.entegrator.com/", IsWrapped = true)]
    public partial class cancelMMRequest {
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 0)]
        public string voucherUuid;
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 1)]
        public string cancelReason;
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 2)]
        public string cancelDate;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "cancelMMResponse", WrapperNamespace = "http://earchivevoucherservice.entegrator.com/", IsWrapped = true)]
    public partial class cancelMMResponse {
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 0)]
        public EntResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "controlXmlMmRequest", WrapperNamespace = "http://earchivevoucherservice.entegrator.com/", IsWrapped = true)]
    public partial class controlXmlMmRequest {
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 0)]
        public string voucherXML;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "controlXmlMmResponse", WrapperNamespace = "http://earchivevoucherservice.entegrator.com/", IsWrapped = true)]
    public partial class controlXmlMmResponse {
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 0)]
        public EntResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryVouchersRequest", WrapperNamespace = "http://earchivevoucherservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryVouchersRequest {
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 0)]
        public string paramType;
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 1)]
        public string parameter;
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 2)]
        public string documentType;
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 3)]
        public string withXML;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryVouchersResponse", WrapperNamespace = "http://earchivevoucherservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryVouchersResponse {
        [MessageBodyMember(Namespace = "http://earchivevoucherservice.entegrator.com/", Order = 0)]
        public DocumentQueryResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendSMMRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendSMMResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class updateSMMRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class updateSMMResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class cancelSMMRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class cancelSMMResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryVouchersWithLocalIdRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryVouchersWithLocalIdResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryVouchersWithReceivedDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryVouchersWithReceivedDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryVouchersWithDocumentDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryVouchersWithDocumentDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryVouchersWithGUIDListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryVouchersWithGUIDListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getLastSMMIdAndDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getLastSMMIdAndDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getLastMMIdAndDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getLastMMIdAndDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class controlXmlSmmRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class controlXmlSmmResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setSmmEmailSentRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setSmmEmailSentResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setMmEmailSentRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setMmEmailSentResponse {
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
    public partial class setSmmDocumentFlagRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setSmmDocumentFlagResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setMmDocumentFlagRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setMmDocumentFlagResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getCreditActionsForCustomerRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getCreditActionsForCustomerResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getSMMPrefixListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getSMMPrefixListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getMMPrefixListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getMMPrefixListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetSMMXsltListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetSMMXsltListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetMMXsltListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetMMXsltListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class EArchiveVoucherWSClient : ClientBase<EArchiveVoucherWS> {

        public EArchiveVoucherWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public EntResponse[] sendMM(InputDocument[] documents) {
            return base.Channel.sendMM(new sendMMRequest { documents = documents }).@return;
        }

        public EntResponse[] updateMM(InputDocument[] documents) {
            return base.Channel.updateMM(new updateMMRequest { documents = documents }).@return;
        }

        public EntResponse cancelMM(string voucherUuid, string cancelReason, string cancelDate) {
            return base.Channel.cancelMM(new cancelMMRequest { voucherUuid = voucherUuid, cancelReason = cancelReason, cancelDate = cancelDate }).@return;
        }

        public EntResponse controlXmlMm(string voucherXML) {
            return base.Channel.controlXmlMm(new controlXmlMmRequest { voucherXML = voucherXML }).@return;
        }

        public DocumentQueryResponse QueryVouchers(string paramType, string parameter, string documentType, string withXML) {
            return base.Channel.QueryVouchers(new QueryVouchersRequest { paramType = paramType, parameter = parameter, documentType = documentType, withXML = withXML }).@return;
        }

    }
}

using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.EArchiveInvoiceWS {

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://earchiveinvoiceservice.entegrator.com/", ConfigurationName = "EArchiveInvoiceWS.EArchiveInvoiceWS")]
    public interface EArchiveInvoiceWS {

        [OperationContract(Action = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceRequest", ReplyAction = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        sendInvoiceResponse sendInvoice(sendInvoiceRequest request);

        [OperationContract(Action = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/controlInvoiceXMLRequest", ReplyAction = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/controlInvoiceXMLResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        controlInvoiceXMLResponse controlInvoiceXML(controlInvoiceXMLRequest request);

        [OperationContract(Action = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/cancelInvoiceRequest", ReplyAction = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/cancelInvoiceResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        cancelInvoiceResponse cancelInvoice(cancelInvoiceRequest request);

        [OperationContract(Action = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceRequest", ReplyAction = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        QueryInvoiceResponse QueryInvoice(QueryInvoiceRequest request);

        [OperationContract(Action = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithDocumentDateRequest", ReplyAction = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithDocumentDateResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        QueryInvoicesWithDocumentDateResponse QueryInvoicesWithDocumentDate(QueryInvoicesWithDocumentDateRequest request);

        [OperationContract(Action = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithReceivedDateRequest", ReplyAction = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithReceivedDateResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        QueryInvoicesWithReceivedDateResponse QueryInvoicesWithReceivedDate(QueryInvoicesWithReceivedDateRequest request);

        [OperationContract(Action = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/isEFaturaUserRequest", ReplyAction = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/isEFaturaUserResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        isEFaturaUserResponse isEFaturaUser(isEFaturaUserRequest request);

        [OperationContract(Action = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCustomerCreditCountRequest", ReplyAction = "http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCustomerCreditCountResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        getCustomerCreditCountResponse getCustomerCreditCount(getCustomerCreditCountRequest request);

    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://earchiveinvoiceservice.entegrator.com/")]
    public partial class InputDocument {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string xmlContent { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string documentUUID { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string documentId { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string documentDate { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string localId { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string destinationUrn { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string sourceUrn { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://earchiveinvoiceservice.entegrator.com/")]
    public partial class EntResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string code { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string explanation { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string cause { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://earchiveinvoiceservice.entegrator.com/")]
    public partial class ResponseDocument {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string document_uuid { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string document_id { get; set; }
        [XmlElement("document_content", Form = XmlSchemaForm.Unqualified)] public byte[] document_content { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string document_issue_date { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string document_type_code { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string document_profile { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string currency_code { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string invoice_total { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string taxExlusiveAmount { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string taxInclusiveAmount { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string source_id { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string source_title { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string source_urn { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string destination_title { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string envelope_uuid { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string system_creation_time { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string state_code { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string state_explanation { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string response_code { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string response_validation_state { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string response_status_description { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string response_document_uuid { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string cancelled { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://earchiveinvoiceservice.entegrator.com/")]
    public partial class DocumentQueryResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string stateExplanation { get; set; }
        [XmlElement("documents", Form = XmlSchemaForm.Unqualified)] public ResponseDocument[] documents { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://earchiveinvoiceservice.entegrator.com/")]
    public partial class ResponseUser {
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://earchiveinvoiceservice.entegrator.com/")]
    public partial class UserQueryResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public int userCount { get; set; }
        [XmlElement("users", Form = XmlSchemaForm.Unqualified)] public ResponseUser[] users { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://earchiveinvoiceservice.entegrator.com/")]
    public partial class CreditCountResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public int remainCredit { get; set; }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendInvoice", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class sendInvoiceRequest {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        [XmlElement("documents")]
        public InputDocument[] documents;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendInvoiceResponse", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class sendInvoiceResponse {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        [XmlElement("return")]
        public EntResponse[] @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "controlInvoiceXML", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class controlInvoiceXMLRequest {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public string invoiceXML;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "controlInvoiceXMLResponse", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class controlInvoiceXMLResponse {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public EntResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "cancelInvoice", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class cancelInvoiceRequest {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public string invoiceUuid;
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 1)]
        public string cancelReason;
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 2)]
        public string cancelDate;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "cancelInvoiceResponse", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class cancelInvoiceResponse {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public EntResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryInvoice", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryInvoiceRequest {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public string paramType;
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 1)]
        public string parameter;
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 2)]
        public string withXML;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryInvoiceResponse", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryInvoiceResponse {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public DocumentQueryResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryInvoicesWithDocumentDate", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryInvoicesWithDocumentDateRequest {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public string startDate;
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 1)]
        public string endDate;
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 2)]
        public string withXML;
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 3)]
        public string minRecordId;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryInvoicesWithDocumentDateResponse", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryInvoicesWithDocumentDateResponse {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public DocumentQueryResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryInvoicesWithReceivedDate", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryInvoicesWithReceivedDateRequest {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public string startDate;
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 1)]
        public string endDate;
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 2)]
        public string withXML;
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 3)]
        public string minRecordId;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryInvoicesWithReceivedDateResponse", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryInvoicesWithReceivedDateResponse {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public DocumentQueryResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "isEFaturaUser", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class isEFaturaUserRequest {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public string vknTckn;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "isEFaturaUserResponse", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class isEFaturaUserResponse {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public UserQueryResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "getCustomerCreditCount", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class getCustomerCreditCountRequest {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public string vkn_tckn;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "getCustomerCreditCountResponse", WrapperNamespace = "http://earchiveinvoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class getCustomerCreditCountResponse {
        [MessageBodyMember(Namespace = "http://earchiveinvoiceservice.entegrator.com/", Order = 0)]
        public CreditCountResponse @return;
    }


    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class EArchiveInvoiceWSClient : ClientBase<EArchiveInvoiceWS> {

        public EArchiveInvoiceWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public EntResponse[] sendInvoice(InputDocument[] documents) {
            return base.Channel.sendInvoice(new sendInvoiceRequest { documents = documents }).@return;
        }

        public EntResponse controlInvoiceXML(string invoiceXML) {
            return base.Channel.controlInvoiceXML(new controlInvoiceXMLRequest { invoiceXML = invoiceXML }).@return;
        }

        public EntResponse cancelInvoice(string invoiceUuid, string cancelReason, string cancelDate) {
            return base.Channel.cancelInvoice(new cancelInvoiceRequest { invoiceUuid = invoiceUuid, cancelReason = cancelReason, cancelDate = cancelDate }).@return;
        }

        public DocumentQueryResponse QueryInvoice(string paramType, string parameter, string withXML) {
            return base.Channel.QueryInvoice(new QueryInvoiceRequest { paramType = paramType, parameter = parameter, withXML = withXML }).@return;
        }

        public DocumentQueryResponse QueryInvoicesWithDocumentDate(string startDate, string endDate, string withXML, string minRecordId) {
            return base.Channel.QueryInvoicesWithDocumentDate(new QueryInvoicesWithDocumentDateRequest { startDate = startDate, endDate = endDate, withXML = withXML, minRecordId = minRecordId }).@return;
        }

        public DocumentQueryResponse QueryInvoicesWithReceivedDate(string startDate, string endDate, string withXML, string minRecordId) {
            return base.Channel.QueryInvoicesWithReceivedDate(new QueryInvoicesWithReceivedDateRequest { startDate = startDate, endDate = endDate, withXML = withXML, minRecordId = minRecordId }).@return;
        }

        public UserQueryResponse isEFaturaUser(string vknTckn) {
            return base.Channel.isEFaturaUser(new isEFaturaUserRequest { vknTckn = vknTckn }).@return;
        }

        public CreditCountResponse getCustomerCreditCount(string vkn_tckn) {
            return base.Channel.getCustomerCreditCount(new getCustomerCreditCountRequest { vkn_tckn = vkn_tckn }).@return;
        }

    }
}

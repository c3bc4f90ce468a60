using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.QueryDocumentWS {

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://querydocumentservice.entegrator.com/", ConfigurationName = "QueryDocumentWS.QueryDocumentWS")]
    public interface QueryDocumentWS {

        [OperationContract(Action = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentRequest", ReplyAction = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        DocumentQueryResponse QueryOutboxDocument(string paramType, string parameter, string withXML);

        [OperationContract(Action = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithDocumentDateRequest", ReplyAction = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithDocumentDateResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        DocumentQueryResponse QueryOutboxDocumentsWithDocumentDate(string startDate, string endDate, string documentType, string queried, string withXML, string minRecordId);

        [OperationContract(Action = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithReceivedDateRequest", ReplyAction = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithReceivedDateResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        DocumentQueryResponse QueryOutboxDocumentsWithReceivedDate(string startDate, string endDate, string documentType, string queried, string withXML, string minRecordId);

        [OperationContract(Action = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentRequest", ReplyAction = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        DocumentQueryResponse QueryInboxDocument(string paramType, string parameter, string withXML);

        [OperationContract(Action = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithDocumentDateRequest", ReplyAction = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithDocumentDateResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        DocumentQueryResponse QueryInboxDocumentsWithDocumentDate(string startDate, string endDate, string documentType, string queried, string withXML, string takenFromEntegrator, string minRecordId);

        [OperationContract(Action = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithReceivedDateRequest", ReplyAction = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithReceivedDateResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        DocumentQueryResponse QueryInboxDocumentsWithReceivedDate(string startDate, string endDate, string documentType, string queried, string withXML, string takenFromEntegrator, string minRecordId);

        [OperationContract(Action = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryUsersRequest", ReplyAction = "http://querydocumentservice.entegrator.com/QueryDocumentWS/QueryUsersResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        UserQueryResponse QueryUsers(string startDate, string finishDate, string vkn_tckn);

    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://querydocumentservice.entegrator.com/")]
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
    [XmlType(Namespace = "http://querydocumentservice.entegrator.com/")]
    public partial class DocumentQueryResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public int documentsCount { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string stateExplanation { get; set; }
        [XmlElement("documents", Form = XmlSchemaForm.Unqualified)] public ResponseDocument[] documents { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://querydocumentservice.entegrator.com/")]
    public partial class ResponseUser {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string etiket { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string vkn_tckn { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string tip { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://querydocumentservice.entegrator.com/")]
    public partial class UserQueryResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public int queryState { get; set; }
        [XmlElement("users", Form = XmlSchemaForm.Unqualified)] public ResponseUser[] users { get; set; }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryDocumentWSClient : ClientBase<QueryDocumentWS>, QueryDocumentWS {

        public QueryDocumentWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public DocumentQueryResponse QueryOutboxDocument(string paramType, string parameter, string withXML) {
            return base.Channel.QueryOutboxDocument(paramType, parameter, withXML);
        }

        public DocumentQueryResponse QueryOutboxDocumentsWithDocumentDate(string startDate, string endDate, string documentType, string queried, string withXML, string minRecordId) {
            return base.Channel.QueryOutboxDocumentsWithDocumentDate(startDate, endDate, documentType, queried, withXML, minRecordId);
        }

        public DocumentQueryResponse QueryOutboxDocumentsWithReceivedDate(string startDate, string endDate, string documentType, string queried, string withXML, string minRecordId) {
            return base.Channel.QueryOutboxDocumentsWithReceivedDate(startDate, endDate, documentType, queried, withXML, minRecordId);
        }

        public DocumentQueryResponse QueryInboxDocument(string paramType, string parameter, string withXML) {
            return base.Channel.QueryInboxDocument(paramType, parameter, withXML);
        }

        public DocumentQueryResponse QueryInboxDocumentsWithDocumentDate(string startDate, string endDate, string documentType, string queried, string withXML, string takenFromEntegrator, string minRecordId) {
            return base.Channel.QueryInboxDocumentsWithDocumentDate(startDate, endDate, documentType, queried, withXML, takenFromEntegrator, minRecordId);
        }

        public DocumentQueryResponse QueryInboxDocumentsWithReceivedDate(string startDate, string endDate, string documentType, string queried, string withXML, string takenFromEntegrator, string minRecordId) {
            return base.Channel.QueryInboxDocumentsWithReceivedDate(startDate, endDate, documentType, queried, withXML, takenFromEntegrator, minRecordId);
        }

        public UserQueryResponse QueryUsers(string startDate, string finishDate, string vkn_tckn) {
            return base.Channel.QueryUsers(startDate, finishDate, vkn_tckn);
        }

    }
}

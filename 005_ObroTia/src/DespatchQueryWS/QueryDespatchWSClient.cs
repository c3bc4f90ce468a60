using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.DespatchQueryWS {

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://querydespatchservice.entegrator.com/")]
    public partial class ResponseUser {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string etiket { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string vkn_tckn { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string tip { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://querydespatchservice.entegrator.com/")]
    public partial class UserQueryResponse {
        [XmlElement("users", Form = XmlSchemaForm.Unqualified)] public ResponseUser[] users { get; set; }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryUsers", WrapperNamespace = "http://querydespatchservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryUsersRequest {
        [MessageBodyMember(Namespace = "http://querydespatchservice.entegrator.com/", Order = 0)]
        public string startDate;
        [MessageBodyMember(Namespace = "http://querydespatchservice.entegrator.com/", Order = 1)]
        public string finishDate;
        [MessageBodyMember(Namespace = "http://querydespatchservice.entegrator.com/", Order = 2)]
        public string vkn_tckn;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "QueryUsersResponse", WrapperNamespace = "http://querydespatchservice.entegrator.com/", IsWrapped = true)]
    public partial class QueryUsersResponse {
        [MessageBodyMember(Namespace = "http://querydespatchservice.entegrator.com/", Order = 0)]
        public UserQueryResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryInboxDocumentWithGUIDListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryInboxDocumentWithGUIDListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryInboxDocumentRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryInboxDocumentResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryInboxDocumentWithReceivedDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryInboxDocumentWithReceivedDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryInboxDocumentWithDocumentDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryInboxDocumentWithDocumentDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryOutboxDocumentRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryOutboxDocumentResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryOutboxDocumentWithLocalIdRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryOutboxDocumentWithLocalIdResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryOutboxDocumentWithReceivedDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryOutboxDocumentWithReceivedDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryOutboxDocumentWithDocumentDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryOutboxDocumentWithDocumentDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryOutboxDocumentWithWithGUIDListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryOutboxDocumentWithWithGUIDListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetLastDepatchIdAndDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetLastDepatchIdAndDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetLastReceiptAdviceIdAndDateRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetLastReceiptAdviceIdAndDateResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetUserPKListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetUserPKListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetUserGBListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetUserGBListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetNewUserPKListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetNewUserPKListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetNewUserGBListRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class GetNewUserGBListResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryEnvelopeRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryEnvelopeResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class SetTakenFromEntegratorRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class SetTakenFromEntegratorResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class QueryDespatchWSClient : ClientBase<QueryDespatchWS> {

        public QueryDespatchWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public UserQueryResponse QueryUsers(string startDate, string finishDate, string vkn_tckn) {
            return base.Channel.QueryUsers(new QueryUsersRequest { startDate = startDate, finishDate = finishDate, vkn_tckn = vkn_tckn }).@return;
        }

    }
}

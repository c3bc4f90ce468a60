using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System;

namespace ObroTia.DespatchQueryWS
{
	[GeneratedCode("System.ServiceModel", "4.0.0.0"), ServiceContractAttribute(Namespace = "http://querydespatchservice.entegrator.com/", ConfigurationName = "DespatchQueryWS.QueryDespatchWS")]
	public interface QueryDespatchWS
	{

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithGUIDListReq" +
			"uest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithGUIDList" +
			"Response"), XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		QueryInboxDocumentWithGUIDListResponse QueryInboxDocumentWithGUIDList(QueryInboxDocumentWithGUIDListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithGUIDListReq" +
			"uest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithGUIDList" +
			"Response")]
		Task<QueryInboxDocumentWithGUIDListResponse> QueryInboxDocumentWithGUIDListAsync(QueryInboxDocumentWithGUIDListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentResponse")]

		[XmlSerializerFormatAttribute(SupportFaults = true)]

		[return: MessageParameter(Name = "return")]
		QueryInboxDocumentResponse QueryInboxDocument(QueryInboxDocumentRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentResponse")]
		Task<QueryInboxDocumentResponse> QueryInboxDocumentAsync(QueryInboxDocumentRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithReceivedDateRe" +
			"quest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithReceivedDate" +
			"Response"), XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		QueryInboxDocumentWithReceivedDateResponse QueryInboxDocumentWithReceivedDate(QueryInboxDocumentWithReceivedDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithReceivedDateRe" +
			"quest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithReceivedDate" +
			"Response")]
		Task<QueryInboxDocumentWithReceivedDateResponse> QueryInboxDocumentWithReceivedDateAsync(QueryInboxDocumentWithReceivedDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithDocumentDateR" +
			"equest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithDocumentDa" +
			"teResponse"), XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		QueryInboxDocumentWithDocumentDateResponse QueryInboxDocumentWithDocumentDate(QueryInboxDocumentWithDocumentDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithDocumentDateR" +
			"equest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithDocumentDa" +
			"teResponse")]
		Task<QueryInboxDocumentWithDocumentDateResponse> QueryInboxDocumentWithDocumentDateAsync(QueryInboxDocumentWithDocumentDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentResponse")]

		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: MessageParameter(Name = "return")]
		QueryOutboxDocumentResponse QueryOutboxDocument(QueryOutboxDocumentRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentResponse")]
		Task<QueryOutboxDocumentResponse> QueryOutboxDocumentAsync(QueryOutboxDocumentRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithLocalIdRequ" +
			"est", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithLocalIdRe" +
			"sponse"), XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		QueryOutboxDocumentWithLocalIdResponse QueryOutboxDocumentWithLocalId(QueryOutboxDocumentWithLocalIdRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithLocalIdRequ" +
			"est", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithLocalIdRe" +
			"sponse")]
		Task<QueryOutboxDocumentWithLocalIdResponse> QueryOutboxDocumentWithLocalIdAsync(QueryOutboxDocumentWithLocalIdRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithReceivedDat" +
			"eRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithRece" +
			"ivedDateResponse"), XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		QueryOutboxDocumentWithReceivedDateResponse QueryOutboxDocumentWithReceivedDate(QueryOutboxDocumentWithReceivedDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithReceivedDat" +
			"eRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithRece" +
			"ivedDateResponse")]
		Task<QueryOutboxDocumentWithReceivedDateResponse> QueryOutboxDocumentWithReceivedDateAsync(QueryOutboxDocumentWithReceivedDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithDocumentDat" +
			"eRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithDocum" +
			"entDateResponse"), XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		QueryOutboxDocumentWithDocumentDateResponse QueryOutboxDocumentWithDocumentDate(QueryOutboxDocumentWithDocumentDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithDocumentDat" +
			"eRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithDocum" +
			"entDateResponse")]
		Task<QueryOutboxDocumentWithDocumentDateResponse> QueryOutboxDocumentWithDocumentDateAsync(QueryOutboxDocumentWithDocumentDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithWithGUIDLis" +
			"tRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithWith" +
			"GUIDListResponse"), XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		QueryOutboxDocumentWithWithGUIDListResponse QueryOutboxDocumentWithWithGUIDList(QueryOutboxDocumentWithWithGUIDListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithWithGUIDLis" +
			"tRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithWith" +
			"GUIDListResponse")]
		Task<QueryOutboxDocumentWithWithGUIDListResponse> QueryOutboxDocumentWithWithGUIDListAsync(QueryOutboxDocumentWithWithGUIDListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastDepatchIdAndDateRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastDepatchIdAndDateResponse")]

		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: MessageParameter(Name = "return")]
		GetLastDepatchIdAndDateResponse GetLastDepatchIdAndDate(GetLastDepatchIdAndDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastDepatchIdAndDateRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastDepatchIdAndDateResponse")]
		Task<GetLastDepatchIdAndDateResponse> GetLastDepatchIdAndDateAsync(GetLastDepatchIdAndDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastReceiptAdviceIdAndDateRequ" +
			"est", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastReceiptAdviceIdAndDateRe" +
			"sponse"), XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		GetLastReceiptAdviceIdAndDateResponse GetLastReceiptAdviceIdAndDate(GetLastReceiptAdviceIdAndDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastReceiptAdviceIdAndDateRequ" +
			"est", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastReceiptAdviceIdAndDateRe" +
			"sponse")]
		Task<GetLastReceiptAdviceIdAndDateResponse> GetLastReceiptAdviceIdAndDateAsync(GetLastReceiptAdviceIdAndDateRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryUsersRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryUsersResponse")]

		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: MessageParameter(Name = "return")]
		QueryUsersResponse QueryUsers(QueryUsersRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryUsersRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryUsersResponse")]
		Task<QueryUsersResponse> QueryUsersAsync(QueryUsersRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserPKListRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserPKListResponse")]

		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: MessageParameter(Name = "return")]
		GetUserPKListResponse GetUserPKList(GetUserPKListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserPKListRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserPKListResponse")]
		Task<GetUserPKListResponse> GetUserPKListAsync(GetUserPKListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserGBListRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserGBListResponse")]

		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: MessageParameter(Name = "return")]
		GetUserGBListResponse GetUserGBList(GetUserGBListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserGBListRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserGBListResponse")]
		Task<GetUserGBListResponse> GetUserGBListAsync(GetUserGBListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserPKListRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserPKListResponse")]

		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: MessageParameter(Name = "return")]
		GetNewUserPKListResponse GetNewUserPKList(GetNewUserPKListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserPKListRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserPKListResponse")]
		Task<GetNewUserPKListResponse> GetNewUserPKListAsync(GetNewUserPKListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserGBListRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserGBListResponse")]

		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: MessageParameter(Name = "return")]
		GetNewUserGBListResponse GetNewUserGBList(GetNewUserGBListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserGBListRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserGBListResponse")]
		Task<GetNewUserGBListResponse> GetNewUserGBListAsync(GetNewUserGBListRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryEnvelopeRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryEnvelopeResponse")]

		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: MessageParameter(Name = "return")]
		QueryEnvelopeResponse QueryEnvelope(QueryEnvelopeRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryEnvelopeRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryEnvelopeResponse")]
		Task<QueryEnvelopeResponse> QueryEnvelopeAsync(QueryEnvelopeRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/SetTakenFromEntegratorRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/SetTakenFromEntegratorResponse")]

		[XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: MessageParameter(Name = "return")]
		SetTakenFromEntegratorResponse SetTakenFromEntegrator(SetTakenFromEntegratorRequest request);

		[OperationContractAttribute(Action = "http://querydespatchservice.entegrator.com/QueryDespatchWS/SetTakenFromEntegratorRequest", ReplyAction = "http://querydespatchservice.entegrator.com/QueryDespatchWS/SetTakenFromEntegratorResponse")]
		Task<SetTakenFromEntegratorResponse> SetTakenFromEntegratorAsync(SetTakenFromEntegratorRequest request);
	}
}

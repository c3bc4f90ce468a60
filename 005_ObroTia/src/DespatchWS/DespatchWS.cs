using System.CodeDom.Compiler;
using System.Xml.Serialization;
using System;

namespace ObroTia.DespatchWS
{

	[Serializable]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://despatchservice.entegrator.com/")]
	[GeneratedCodeAttribute("System.Xml", "4.8.4161.0")]
	public enum CreditActionTypes
	{

		BASLAMA,

		SATINALMA,

		DEVIR_GIRIS,

		HEDIYE,

		DEVIR_CIKIS,

		TRANSFER,
	}

	[GeneratedCode("System.ServiceModel", "4.0.0.0"), System.ServiceModel.ServiceContractAttribute(Namespace = "http://despatchservice.entegrator.com/", ConfigurationName = "DespatchWS.DespatchWS")]
	public interface DespatchWS
	{

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/updateDespatchRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/updateDespatchResponse")]

		[System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		updateDespatchResponse updateDespatch(updateDespatchRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/updateDespatchRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/updateDespatchResponse")]
		System.Threading.Tasks.Task<updateDespatchResponse> updateDespatchAsync(updateDespatchRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/setDocumentFlagRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/setDocumentFlagResponse")]

		[System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		setDocumentFlagResponse setDocumentFlag(setDocumentFlagRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/setDocumentFlagRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/setDocumentFlagResponse")]
		System.Threading.Tasks.Task<setDocumentFlagResponse> setDocumentFlagAsync(setDocumentFlagRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/sendReceiptAdviceRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/sendReceiptAdviceResponse")]

		[System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		sendReceiptAdviceResponse sendReceiptAdvice(sendReceiptAdviceRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/sendReceiptAdviceRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/sendReceiptAdviceResponse")]
		System.Threading.Tasks.Task<sendReceiptAdviceResponse> sendReceiptAdviceAsync(sendReceiptAdviceRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/controlDespatchXMLRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/controlDespatchXMLResponse")]

		[System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		controlDespatchXMLResponse controlDespatchXML(controlDespatchXMLRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/controlDespatchXMLRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/controlDespatchXMLResponse")]
		System.Threading.Tasks.Task<controlDespatchXMLResponse> controlDespatchXMLAsync(controlDespatchXMLRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/sendDespatchWithoutDocumentIdRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/sendDespatchWithoutDocumentIdResponse")]

		[System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		sendDespatchWithoutDocumentIdResponse sendDespatchWithoutDocumentId(sendDespatchWithoutDocumentIdRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/sendDespatchWithoutDocumentIdRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/sendDespatchWithoutDocumentIdResponse")]
		System.Threading.Tasks.Task<sendDespatchWithoutDocumentIdResponse> sendDespatchWithoutDocumentIdAsync(sendDespatchWithoutDocumentIdRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/sendDespatchRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/sendDespatchResponse")]

		[System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		sendDespatchResponse sendDespatch(sendDespatchRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/sendDespatchRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/sendDespatchResponse")]
		System.Threading.Tasks.Task<sendDespatchResponse> sendDespatchAsync(sendDespatchRequest request);
		
		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/controlReceiptAdviceXMLRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/controlReceiptAdviceXMLResponse")]

		[System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		controlReceiptAdviceXMLResponse controlReceiptAdviceXML(controlReceiptAdviceXMLRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/controlReceiptAdviceXMLRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/controlReceiptAdviceXMLResponse")]
		System.Threading.Tasks.Task<controlReceiptAdviceXMLResponse> controlReceiptAdviceXMLAsync(controlReceiptAdviceXMLRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/getCustomerCreditCountRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/getCustomerCreditCountResponse")]

		[System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		getCustomerCreditCountResponse getCustomerCreditCount(getCustomerCreditCountRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/getCustomerCreditCountRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/getCustomerCreditCountResponse")]
		System.Threading.Tasks.Task<getCustomerCreditCountResponse> getCustomerCreditCountAsync(getCustomerCreditCountRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/getCreditActionsforCustomerRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/getCreditActionsforCustomerResponse")]

		[System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
		[return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
		getCreditActionsforCustomerResponse getCreditActionsforCustomer(getCreditActionsforCustomerRequest request);

		[System.ServiceModel.OperationContractAttribute(Action = "http://despatchservice.entegrator.com/DespatchWS/getCreditActionsforCustomerRequest", ReplyAction = "http://despatchservice.entegrator.com/DespatchWS/getCreditActionsforCustomerResponse")]
		System.Threading.Tasks.Task<getCreditActionsforCustomerResponse> getCreditActionsforCustomerAsync(getCreditActionsforCustomerRequest request);
	}
}

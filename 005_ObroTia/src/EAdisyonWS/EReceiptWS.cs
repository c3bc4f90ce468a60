using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace ObroTia.EAdisyonWS {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ereceiptservice.entegrator.com/")]
    public enum PrefixType
    {
        
        PrefixCode,
        
        EArsivPrefixCode,
        
        DespatchPrefixCode,
        
        SVoucherPrefixCode,
        
        MVoucherPrefixCode,
        
        ReceiptAdvicePrefixCode,
        
        ExchangePrefixCode,
        
        ExpenseNotePrefixCode,
        
        ReceiptPrefixCode,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ereceiptservice.entegrator.com/", ConfigurationName="EAdisyonWS.EReceiptWS")]
    public interface EReceiptWS
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        sendReceiptResponse sendReceipt(sendReceiptRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptResponse")]
        System.Threading.Tasks.Task<sendReceiptResponse> sendReceiptAsync(sendReceiptRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/sendSignedReceiptRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/sendSignedReceiptResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        sendSignedReceiptResponse sendSignedReceipt(sendSignedReceiptRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/sendSignedReceiptRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/sendSignedReceiptResponse")]
        System.Threading.Tasks.Task<sendSignedReceiptResponse> sendSignedReceiptAsync(sendSignedReceiptRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/updateReceiptRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/updateReceiptResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        updateReceiptResponse updateReceipt(updateReceiptRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/updateReceiptRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/updateReceiptResponse")]
        System.Threading.Tasks.Task<updateReceiptResponse> updateReceiptAsync(updateReceiptRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptWithoutIdRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptWithoutIdResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        sendReceiptWithoutIdResponse sendReceiptWithoutId(sendReceiptWithoutIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptWithoutIdRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptWithoutIdResponse")]
        System.Threading.Tasks.Task<sendReceiptWithoutIdResponse> sendReceiptWithoutIdAsync(sendReceiptWithoutIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptWithoutIdAndUuidRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptWithoutIdAndUuidResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        sendReceiptWithoutIdAndUuidResponse sendReceiptWithoutIdAndUuid(sendReceiptWithoutIdAndUuidRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptWithoutIdAndUuidRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/sendReceiptWithoutIdAndUuidResponse")]
        System.Threading.Tasks.Task<sendReceiptWithoutIdAndUuidResponse> sendReceiptWithoutIdAndUuidAsync(sendReceiptWithoutIdAndUuidRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryReceiptResponse QueryReceipt(QueryReceiptRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptResponse")]
        System.Threading.Tasks.Task<QueryReceiptResponse> QueryReceiptAsync(QueryReceiptRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptWithLocalIdRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptWithLocalIdResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryReceiptWithLocalIdResponse QueryReceiptWithLocalId(QueryReceiptWithLocalIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptWithLocalIdRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptWithLocalIdResponse")]
        System.Threading.Tasks.Task<QueryReceiptWithLocalIdResponse> QueryReceiptWithLocalIdAsync(QueryReceiptWithLocalIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptWithReferenceCodeRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptWithReferenceCodeResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryReceiptWithReferenceCodeResponse QueryReceiptWithReferenceCode(QueryReceiptWithReferenceCodeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptWithReferenceCodeRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptWithReferenceCodeResponse")]
        System.Threading.Tasks.Task<QueryReceiptWithReferenceCodeResponse> QueryReceiptWithReferenceCodeAsync(QueryReceiptWithReferenceCodeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithReceivedDateRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithReceivedDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryReceiptsWithReceivedDateResponse QueryReceiptsWithReceivedDate(QueryReceiptsWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithReceivedDateRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithReceivedDateResponse")]
        System.Threading.Tasks.Task<QueryReceiptsWithReceivedDateResponse> QueryReceiptsWithReceivedDateAsync(QueryReceiptsWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithDocumentDateRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithDocumentDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryReceiptsWithDocumentDateResponse QueryReceiptsWithDocumentDate(QueryReceiptsWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithDocumentDateRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithDocumentDateResponse")]
        System.Threading.Tasks.Task<QueryReceiptsWithDocumentDateResponse> QueryReceiptsWithDocumentDateAsync(QueryReceiptsWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithGUIDListRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithGUIDListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryReceiptsWithGUIDListResponse QueryReceiptsWithGUIDList(QueryReceiptsWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithGUIDListRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/QueryReceiptsWithGUIDListResponse")]
        System.Threading.Tasks.Task<QueryReceiptsWithGUIDListResponse> QueryReceiptsWithGUIDListAsync(QueryReceiptsWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/getReceiptIdAndDateRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/getReceiptIdAndDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        getReceiptIdAndDateResponse getReceiptIdAndDate(getReceiptIdAndDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/getReceiptIdAndDateRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/getReceiptIdAndDateResponse")]
        System.Threading.Tasks.Task<getReceiptIdAndDateResponse> getReceiptIdAndDateAsync(getReceiptIdAndDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/getCustomerCreditCountRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/getCustomerCreditCountResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        getCustomerCreditCountResponse getCustomerCreditCount(getCustomerCreditCountRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/getCustomerCreditCountRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/getCustomerCreditCountResponse")]
        System.Threading.Tasks.Task<getCustomerCreditCountResponse> getCustomerCreditCountAsync(getCustomerCreditCountRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/getCustomerCreditSpaceRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/getCustomerCreditSpaceResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        getCustomerCreditSpaceResponse getCustomerCreditSpace(getCustomerCreditSpaceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/getCustomerCreditSpaceRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/getCustomerCreditSpaceResponse")]
        System.Threading.Tasks.Task<getCustomerCreditSpaceResponse> getCustomerCreditSpaceAsync(getCustomerCreditSpaceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/setDocumentFlagRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/setDocumentFlagResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        setDocumentFlagResponse setDocumentFlag(setDocumentFlagRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/setDocumentFlagRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/setDocumentFlagResponse")]
        System.Threading.Tasks.Task<setDocumentFlagResponse> setDocumentFlagAsync(setDocumentFlagRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/getPrefixListRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/getPrefixListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        getPrefixListResponse getPrefixList(getPrefixListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/getPrefixListRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/getPrefixListResponse")]
        System.Threading.Tasks.Task<getPrefixListResponse> getPrefixListAsync(getPrefixListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/GetXsltListRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/GetXsltListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        GetXsltListResponse GetXsltList(GetXsltListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/GetXsltListRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/GetXsltListResponse")]
        System.Threading.Tasks.Task<GetXsltListResponse> GetXsltListAsync(GetXsltListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/UploadXsltRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/UploadXsltResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        UploadXsltResponse UploadXslt(UploadXsltRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/UploadXsltRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/UploadXsltResponse")]
        System.Threading.Tasks.Task<UploadXsltResponse> UploadXsltAsync(UploadXsltRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/setPrefixStatusListRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/setPrefixStatusListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        setPrefixStatusListResponse setPrefixStatusList(setPrefixStatusListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/setPrefixStatusListRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/setPrefixStatusListResponse")]
        System.Threading.Tasks.Task<setPrefixStatusListResponse> setPrefixStatusListAsync(setPrefixStatusListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/SetDefaultXsltRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/SetDefaultXsltResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PrefixCode))]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SetDefaultXsltResponse SetDefaultXslt(SetDefaultXsltRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ereceiptservice.entegrator.com/EReceiptWS/SetDefaultXsltRequest", ReplyAction="http://ereceiptservice.entegrator.com/EReceiptWS/SetDefaultXsltResponse")]
        System.Threading.Tasks.Task<SetDefaultXsltResponse> SetDefaultXsltAsync(SetDefaultXsltRequest request);
    }
}

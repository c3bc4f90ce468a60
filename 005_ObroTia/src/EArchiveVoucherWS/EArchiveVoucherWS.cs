namespace ObroTia.EArchiveVoucherWS {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://earchivevoucherservice.entegrator.com/", ConfigurationName="EArchiveVoucherWS.EArchiveVoucherWS")]
    public interface EArchiveVoucherWS {
        
        // CODEGEN: Generating message contract since the wrapper name (sendSMMRequest) of message sendSMMRequestInput does not match the default value (sendSMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/sendSMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/sendSMMResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.sendSMMResponse sendSMM(ObroTia.EArchiveVoucherWS.sendSMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (sendSMMRequest) of message sendSMMRequestInput does not match the default value (sendSMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/sendSMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/sendSMMResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.sendSMMResponse> sendSMMAsync(ObroTia.EArchiveVoucherWS.sendSMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (sendMMRequest) of message sendMMRequestInput does not match the default value (sendMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/sendMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/sendMMResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.sendMMResponse sendMM(ObroTia.EArchiveVoucherWS.sendMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (sendMMRequest) of message sendMMRequestInput does not match the default value (sendMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/sendMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/sendMMResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.sendMMResponse> sendMMAsync(ObroTia.EArchiveVoucherWS.sendMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (updateSMMRequest) of message updateSMMRequestInput does not match the default value (updateSMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/updateSMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/updateSMMResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.updateSMMResponse updateSMM(ObroTia.EArchiveVoucherWS.updateSMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (updateSMMRequest) of message updateSMMRequestInput does not match the default value (updateSMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/updateSMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/updateSMMResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.updateSMMResponse> updateSMMAsync(ObroTia.EArchiveVoucherWS.updateSMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (updateMMRequest) of message updateMMRequestInput does not match the default value (updateMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/updateMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/updateMMResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.updateMMResponse updateMM(ObroTia.EArchiveVoucherWS.updateMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (updateMMRequest) of message updateMMRequestInput does not match the default value (updateMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/updateMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/updateMMResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.updateMMResponse> updateMMAsync(ObroTia.EArchiveVoucherWS.updateMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (cancelSMMRequest) of message cancelSMMRequestInput does not match the default value (cancelSMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/cancelSMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/cancelSMMResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.cancelSMMResponse cancelSMM(ObroTia.EArchiveVoucherWS.cancelSMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (cancelSMMRequest) of message cancelSMMRequestInput does not match the default value (cancelSMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/cancelSMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/cancelSMMResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.cancelSMMResponse> cancelSMMAsync(ObroTia.EArchiveVoucherWS.cancelSMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (cancelMMRequest) of message cancelMMRequestInput does not match the default value (cancelMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/cancelMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/cancelMMResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.cancelMMResponse cancelMM(ObroTia.EArchiveVoucherWS.cancelMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (cancelMMRequest) of message cancelMMRequestInput does not match the default value (cancelMM)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/cancelMMRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/cancelMMResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.cancelMMResponse> cancelMMAsync(ObroTia.EArchiveVoucherWS.cancelMMRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryVouchersRequest) of message QueryVouchersRequestInput does not match the default value (QueryVouchers)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.QueryVouchersResponse QueryVouchers(ObroTia.EArchiveVoucherWS.QueryVouchersRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryVouchersRequest) of message QueryVouchersRequestInput does not match the default value (QueryVouchers)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.QueryVouchersResponse> QueryVouchersAsync(ObroTia.EArchiveVoucherWS.QueryVouchersRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryVouchersWithLocalIdRequest) of message QueryVouchersWithLocalIdRequestInput does not match the default value (QueryVouchersWithLocalId)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithLocalIdRequ" +
            "est", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithLocalIdResponse" +
            "")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.QueryVouchersWithLocalIdResponse QueryVouchersWithLocalId(ObroTia.EArchiveVoucherWS.QueryVouchersWithLocalIdRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryVouchersWithLocalIdRequest) of message QueryVouchersWithLocalIdRequestInput does not match the default value (QueryVouchersWithLocalId)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithLocalIdRequ" +
            "est", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithLocalIdResponse" +
            "")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.QueryVouchersWithLocalIdResponse> QueryVouchersWithLocalIdAsync(ObroTia.EArchiveVoucherWS.QueryVouchersWithLocalIdRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryVouchersWithReceivedDateRequest) of message QueryVouchersWithReceivedDateRequestInput does not match the default value (QueryVouchersWithReceivedDate)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithReceive" +
            "dDateRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithReceive" +
            "dDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.QueryVouchersWithReceivedDateResponse QueryVouchersWithReceivedDate(ObroTia.EArchiveVoucherWS.QueryVouchersWithReceivedDateRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryVouchersWithReceivedDateRequest) of message QueryVouchersWithReceivedDateRequestInput does not match the default value (QueryVouchersWithReceivedDate)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithReceive" +
            "dDateRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithReceive" +
            "dDateResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.QueryVouchersWithReceivedDateResponse> QueryVouchersWithReceivedDateAsync(ObroTia.EArchiveVoucherWS.QueryVouchersWithReceivedDateRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryVouchersWithDocumentDateRequest) of message QueryVouchersWithDocumentDateRequestInput does not match the default value (QueryVouchersWithDocumentDate)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithDocumen" +
            "tDateRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithDocumen" +
            "tDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.QueryVouchersWithDocumentDateResponse QueryVouchersWithDocumentDate(ObroTia.EArchiveVoucherWS.QueryVouchersWithDocumentDateRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryVouchersWithDocumentDateRequest) of message QueryVouchersWithDocumentDateRequestInput does not match the default value (QueryVouchersWithDocumentDate)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithDocumen" +
            "tDateRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithDocumen" +
            "tDateResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.QueryVouchersWithDocumentDateResponse> QueryVouchersWithDocumentDateAsync(ObroTia.EArchiveVoucherWS.QueryVouchersWithDocumentDateRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryVouchersWithGUIDListRequest) of message QueryVouchersWithGUIDListRequestInput does not match the default value (QueryVouchersWithGUIDList)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithGUIDList" +
            "Request", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithGUIDList" +
            "Response")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.QueryVouchersWithGUIDListResponse QueryVouchersWithGUIDList(ObroTia.EArchiveVoucherWS.QueryVouchersWithGUIDListRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryVouchersWithGUIDListRequest) of message QueryVouchersWithGUIDListRequestInput does not match the default value (QueryVouchersWithGUIDList)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithGUIDList" +
            "Request", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/QueryVouchersWithGUIDList" +
            "Response")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.QueryVouchersWithGUIDListResponse> QueryVouchersWithGUIDListAsync(ObroTia.EArchiveVoucherWS.QueryVouchersWithGUIDListRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getLastSMMIdAndDateRequest) of message getLastSMMIdAndDateRequestInput does not match the default value (getLastSMMIdAndDate)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getLastSMMIdAndDateReque" +
            "st", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getLastSMMIdAndDateRespons" +
            "e")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.getLastSMMIdAndDateResponse getLastSMMIdAndDate(ObroTia.EArchiveVoucherWS.getLastSMMIdAndDateRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getLastSMMIdAndDateRequest) of message getLastSMMIdAndDateRequestInput does not match the default value (getLastSMMIdAndDate)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getLastSMMIdAndDateReque" +
            "st", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getLastSMMIdAndDateRespons" +
            "e")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.getLastSMMIdAndDateResponse> getLastSMMIdAndDateAsync(ObroTia.EArchiveVoucherWS.getLastSMMIdAndDateRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getLastMMIdAndDateRequest) of message getLastMMIdAndDateRequestInput does not match the default value (getLastMMIdAndDate)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getLastMMIdAndDateReques" +
            "t", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getLastMMIdAndDateResponse" +
            "")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.getLastMMIdAndDateResponse getLastMMIdAndDate(ObroTia.EArchiveVoucherWS.getLastMMIdAndDateRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getLastMMIdAndDateRequest) of message getLastMMIdAndDateRequestInput does not match the default value (getLastMMIdAndDate)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getLastMMIdAndDateReques" +
            "t", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getLastMMIdAndDateResponse" +
            "")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.getLastMMIdAndDateResponse> getLastMMIdAndDateAsync(ObroTia.EArchiveVoucherWS.getLastMMIdAndDateRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (controlXmlSmmRequest) of message controlXmlSmmRequestInput does not match the default value (controlXmlSmm)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/controlXmlSmmRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/controlXmlSmmResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.controlXmlSmmResponse controlXmlSmm(ObroTia.EArchiveVoucherWS.controlXmlSmmRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (controlXmlSmmRequest) of message controlXmlSmmRequestInput does not match the default value (controlXmlSmm)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/controlXmlSmmRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/controlXmlSmmResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.controlXmlSmmResponse> controlXmlSmmAsync(ObroTia.EArchiveVoucherWS.controlXmlSmmRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (controlXmlMmRequest) of message controlXmlMmRequestInput does not match the default value (controlXmlMm)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/controlXmlMmRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/controlXmlMmResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.controlXmlMmResponse controlXmlMm(ObroTia.EArchiveVoucherWS.controlXmlMmRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (controlXmlMmRequest) of message controlXmlMmRequestInput does not match the default value (controlXmlMm)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/controlXmlMmRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/controlXmlMmResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.controlXmlMmResponse> controlXmlMmAsync(ObroTia.EArchiveVoucherWS.controlXmlMmRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (setSmmEmailSentRequest) of message setSmmEmailSentRequestInput does not match the default value (setSmmEmailSent)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setSmmEmailSentRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setSmmEmailSentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.setSmmEmailSentResponse setSmmEmailSent(ObroTia.EArchiveVoucherWS.setSmmEmailSentRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (setSmmEmailSentRequest) of message setSmmEmailSentRequestInput does not match the default value (setSmmEmailSent)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setSmmEmailSentRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setSmmEmailSentResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.setSmmEmailSentResponse> setSmmEmailSentAsync(ObroTia.EArchiveVoucherWS.setSmmEmailSentRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (setMmEmailSentRequest) of message setMmEmailSentRequestInput does not match the default value (setMmEmailSent)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setMmEmailSentRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setMmEmailSentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.setMmEmailSentResponse setMmEmailSent(ObroTia.EArchiveVoucherWS.setMmEmailSentRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (setMmEmailSentRequest) of message setMmEmailSentRequestInput does not match the default value (setMmEmailSent)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setMmEmailSentRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setMmEmailSentResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.setMmEmailSentResponse> setMmEmailSentAsync(ObroTia.EArchiveVoucherWS.setMmEmailSentRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getCustomerCreditCountRequest) of message getCustomerCreditCountRequestInput does not match the default value (getCustomerCreditCount)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCustomerCreditCountRe" +
            "quest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCustomerCreditCountRes" +
            "ponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.getCustomerCreditCountResponse getCustomerCreditCount(ObroTia.EArchiveVoucherWS.getCustomerCreditCountRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getCustomerCreditCountRequest) of message getCustomerCreditCountRequestInput does not match the default value (getCustomerCreditCount)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCustomerCreditCountRe" +
            "quest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCustomerCreditCountRes" +
            "ponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.getCustomerCreditCountResponse> getCustomerCreditCountAsync(ObroTia.EArchiveVoucherWS.getCustomerCreditCountRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getCustomerCreditSpaceRequest) of message getCustomerCreditSpaceRequestInput does not match the default value (getCustomerCreditSpace)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCustomerCreditSpaceR" +
            "equest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCustomerCreditSpaceRe" +
            "sponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.getCustomerCreditSpaceResponse getCustomerCreditSpace(ObroTia.EArchiveVoucherWS.getCustomerCreditSpaceRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getCustomerCreditSpaceRequest) of message getCustomerCreditSpaceRequestInput does not match the default value (getCustomerCreditSpace)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCustomerCreditSpaceR" +
            "equest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCustomerCreditSpaceRe" +
            "sponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.getCustomerCreditSpaceResponse> getCustomerCreditSpaceAsync(ObroTia.EArchiveVoucherWS.getCustomerCreditSpaceRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (setSmmDocumentFlagRequest) of message setSmmDocumentFlagRequestInput does not match the default value (setSmmDocumentFlag)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setSmmDocumentFlagRequest" +
            "", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setSmmDocumentFlagResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.setSmmDocumentFlagResponse setSmmDocumentFlag(ObroTia.EArchiveVoucherWS.setSmmDocumentFlagRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (setSmmDocumentFlagRequest) of message setSmmDocumentFlagRequestInput does not match the default value (setSmmDocumentFlag)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setSmmDocumentFlagRequest" +
            "", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setSmmDocumentFlagResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.setSmmDocumentFlagResponse> setSmmDocumentFlagAsync(ObroTia.EArchiveVoucherWS.setSmmDocumentFlagRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (setMmDocumentFlagRequest) of message setMmDocumentFlagRequestInput does not match the default value (setMmDocumentFlag)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setMmDocumentFlagRequest" +
            "", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setMmDocumentFlagResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.setMmDocumentFlagResponse setMmDocumentFlag(ObroTia.EArchiveVoucherWS.setMmDocumentFlagRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (setMmDocumentFlagRequest) of message setMmDocumentFlagRequestInput does not match the default value (setMmDocumentFlag)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setMmDocumentFlagRequest" +
            "", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/setMmDocumentFlagResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.setMmDocumentFlagResponse> setMmDocumentFlagAsync(ObroTia.EArchiveVoucherWS.setMmDocumentFlagRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getCreditActionsForCustomerRequest) of message getCreditActionsForCustomerRequestInput does not match the default value (getCreditActionsForCustomer)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCreditActionsForCust" +
            "omerRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCreditActionsForCust" +
            "omerResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.getCreditActionsForCustomerResponse getCreditActionsForCustomer(ObroTia.EArchiveVoucherWS.getCreditActionsForCustomerRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getCreditActionsForCustomerRequest) of message getCreditActionsForCustomerRequestInput does not match the default value (getCreditActionsForCustomer)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCreditActionsForCust" +
            "omerRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getCreditActionsForCust" +
            "omerResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.getCreditActionsForCustomerResponse> getCreditActionsForCustomerAsync(ObroTia.EArchiveVoucherWS.getCreditActionsForCustomerRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getSMMPrefixListRequest) of message getSMMPrefixListRequestInput does not match the default value (getSMMPrefixList)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getSMMPrefixListReques" +
            "t", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getSMMPrefixListResponse" +
            "")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.getSMMPrefixListResponse getSMMPrefixList(ObroTia.EArchiveVoucherWS.getSMMPrefixListRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getSMMPrefixListRequest) of message getSMMPrefixListRequestInput does not match the default value (getSMMPrefixList)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getSMMPrefixListReques" +
            "t", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getSMMPrefixListResponse" +
            "")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.getSMMPrefixListResponse> getSMMPrefixListAsync(ObroTia.EArchiveVoucherWS.getSMMPrefixListRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getMMPrefixListRequest) of message getMMPrefixListRequestInput does not match the default value (getMMPrefixList)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getMMPrefixListRequest" +
            "", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getMMPrefixListResponse" +
            "")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.getMMPrefixListResponse getMMPrefixList(ObroTia.EArchiveVoucherWS.getMMPrefixListRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (getMMPrefixListRequest) of message getMMPrefixListRequestInput does not match the default value (getMMPrefixList)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getMMPrefixListRequest" +
            "", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/getMMPrefixListResponse" +
            "")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.getMMPrefixListResponse> getMMPrefixListAsync(ObroTia.EArchiveVoucherWS.getMMPrefixListRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (GetSMMXsltListRequest) of message GetSMMXsltListRequestInput does not match the default value (GetSMMXsltList)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/GetSMMXsltListRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/GetSMMXsltListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(System.Exception), Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/GetSMMXsltList/" +
            "Fault/Exception", Name="Exception")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.GetSMMXsltListResponse GetSMMXsltList(ObroTia.EArchiveVoucherWS.GetSMMXsltListRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (GetSMMXsltListRequest) of message GetSMMXsltListRequestInput does not match the default value (GetSMMXsltList)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/GetSMMXsltListRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/GetSMMXsltListResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.GetSMMXsltListResponse> GetSMMXsltListAsync(ObroTia.EArchiveVoucherWS.GetSMMXsltListRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (GetMMXsltListRequest) of message GetMMXsltListRequestInput does not match the default value (GetMMXsltList)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/GetMMXsltListRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/GetMMXsltListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(System.Exception), Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/GetMMXsltList/Fa" +
            "ult/Exception", Name="Exception")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveVoucherWS.GetMMXsltListResponse GetMMXsltList(ObroTia.EArchiveVoucherWS.GetMMXsltListRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (GetMMXsltListRequest) of message GetMMXsltListRequestInput does not match the default value (GetMMXsltList)
        [System.ServiceModel.OperationContractAttribute(Action="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/GetMMXsltListRequest", ReplyAction="http://earchivevoucherservice.entegrator.com/EArchiveVoucherWS/GetMMXsltListResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveVoucherWS.GetMMXsltListResponse> GetMMXsltListAsync(ObroTia.EArchiveVoucherWS.GetMMXsltListRequest request);
    }
}

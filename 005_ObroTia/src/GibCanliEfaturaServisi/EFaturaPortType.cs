namespace ObroTia.GibCanliEfaturaServisi {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://gib.gov.tr/vedop3/eFatura", ConfigurationName="GibCanliEfaturaServisi.EFaturaPortType")]
    public interface EFaturaPortType {
        
        // CODEGEN: Generating message contract since the wrapper name (getApplicationResponse) of message getApplicationResponseReq does not match the default value (getApplicationResponse)
        [System.ServiceModel.OperationContractAttribute(Action="getApplicationResponse", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ObroTia.GibCanliEfaturaServisi.EFaturaFaultType), Action="getApplicationResponse", Name="EFaturaFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        getApplicationResponseResponse getApplicationResponse(getApplicationResponse request);
        
        // CODEGEN: Generating message contract since the wrapper name (getApplicationResponse) of message getApplicationResponseReq does not match the default value (getApplicationResponse)
        [System.ServiceModel.OperationContractAttribute(Action="getApplicationResponse", ReplyAction="*")]
        System.Threading.Tasks.Task<ObroTia.GibCanliEfaturaServisi.getApplicationResponseResponse> getApplicationResponseAsync(ObroTia.GibCanliEfaturaServisi.getApplicationResponse request);
        
        // CODEGEN: Generating message contract since the wrapper name (sendDocument) of message sendDocumentReq does not match the default value (sendDocument)
        [System.ServiceModel.OperationContractAttribute(Action="sendDocument", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ObroTia.GibCanliEfaturaServisi.EFaturaFaultType), Action="sendDocument", Name="EFaturaFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        sendDocumentResponse sendDocument(sendDocument request);
        
        // CODEGEN: Generating message contract since the wrapper name (sendDocument) of message sendDocumentReq does not match the default value (sendDocument)
        [System.ServiceModel.OperationContractAttribute(Action="sendDocument", ReplyAction="*")]
        System.Threading.Tasks.Task<ObroTia.GibCanliEfaturaServisi.sendDocumentResponse> sendDocumentAsync(ObroTia.GibCanliEfaturaServisi.sendDocument request);
    }
}

using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.GibCanliEfaturaServisi {

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://gib.gov.tr/vedop3/eFatura")]
    public partial class getAppRespRequestType {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string instanceIdentifier { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://gib.gov.tr/vedop3/eFatura")]
    public partial class getAppRespResponseType {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string applicationResponse { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://gib.gov.tr/vedop3/eFatura")]
    public partial class documentType {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string fileName { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public base64Binary binaryData { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string hash { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://gib.gov.tr/vedop3/eFatura")]
    public partial class base64Binary {
        [XmlText(DataType = "base64Binary")] public byte[] Value { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://gib.gov.tr/vedop3/eFatura")]
    public partial class documentReturnType {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string hash { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://gib.gov.tr/vedop3/eFatura")]
    public partial class EFaturaFaultType {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class getApplicationResponse {
        [MessageBodyMember(Namespace = "http://gib.gov.tr/vedop3/eFatura", Order = 0)]
        public getAppRespRequestType getAppRespRequest;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class getApplicationResponseResponse {
        [MessageBodyMember(Namespace = "http://gib.gov.tr/vedop3/eFatura", Order = 0)]
        public getAppRespResponseType getAppRespResponse;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class sendDocument {
        [MessageBodyMember(Namespace = "http://gib.gov.tr/vedop3/eFatura", Order = 0)]
        public documentType documentRequest;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class sendDocumentResponse {
        [MessageBodyMember(Namespace = "http://gib.gov.tr/vedop3/eFatura", Order = 0)]
        public documentReturnType documentResponse;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class EFaturaPortTypeClient : ClientBase<EFaturaPortType> {

        public EFaturaPortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public getAppRespResponseType getApplicationResponse(getAppRespRequestType getAppRespRequest) {
            return base.Channel.getApplicationResponse(new ObroTia.GibCanliEfaturaServisi.getApplicationResponse { getAppRespRequest = getAppRespRequest }).getAppRespResponse;
        }

        public documentReturnType sendDocument(documentType documentRequest) {
            return base.Channel.sendDocument(new ObroTia.GibCanliEfaturaServisi.sendDocument { documentRequest = documentRequest }).documentResponse;
        }
    }
}

using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.DespatchWS {

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://despatchservice.entegrator.com/")]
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
    [XmlType(Namespace = "http://despatchservice.entegrator.com/")]
    public partial class EntResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string code { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://despatchservice.entegrator.com/")]
    public partial class CreditCountResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public int remainCredit { get; set; }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendDespatch", WrapperNamespace = "http://despatchservice.entegrator.com/", IsWrapped = true)]
    public partial class sendDespatchRequest {
        [MessageBodyMember(Namespace = "http://despatchservice.entegrator.com/", Order = 0)]
        [XmlElement("documents")]
        public InputDocument[] documents;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendDespatchResponse", WrapperNamespace = "http://despatchservice.entegrator.com/", IsWrapped = true)]
    public partial class sendDespatchResponse {
        [MessageBodyMember(Namespace = "http://despatchservice.entegrator.com/", Order = 0)]
        [XmlElement("return")]
        public EntResponse[] @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "updateDespatch", WrapperNamespace = "http://despatchservice.entegrator.com/", IsWrapped = true)]
    public partial class updateDespatchRequest {
        [MessageBodyMember(Namespace = "http://despatchservice.entegrator.com/", Order = 0)]
        [XmlElement("documents")]
        public InputDocument[] documents;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "updateDespatchResponse", WrapperNamespace = "http://despatchservice.entegrator.com/", IsWrapped = true)]
    public partial class updateDespatchResponse {
        [MessageBodyMember(Namespace = "http://despatchservice.entegrator.com/", Order = 0)]
        [XmlElement("return")]
        public EntResponse[] @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "controlDespatchXML", WrapperNamespace = "http://despatchservice.entegrator.com/", IsWrapped = true)]
    public partial class controlDespatchXMLRequest {
        [MessageBodyMember(Namespace = "http://despatchservice.entegrator.com/", Order = 0)]
        public string despatchXML;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "controlDespatchXMLResponse", WrapperNamespace = "http://despatchservice.entegrator.com/", IsWrapped = true)]
    public partial class controlDespatchXMLResponse {
        [MessageBodyMember(Namespace = "http://despatchservice.entegrator.com/", Order = 0)]
        public EntResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "getCustomerCreditCount", WrapperNamespace = "http://despatchservice.entegrator.com/", IsWrapped = true)]
    public partial class getCustomerCreditCountRequest {
        [MessageBodyMember(Namespace = "http://despatchservice.entegrator.com/", Order = 0)]
        public string vkn_tckn;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "getCustomerCreditCountResponse", WrapperNamespace = "http://despatchservice.entegrator.com/", IsWrapped = true)]
    public partial class getCustomerCreditCountResponse {
        [MessageBodyMember(Namespace = "http://despatchservice.entegrator.com/", Order = 0)]
        public CreditCountResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setDocumentFlagRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class setDocumentFlagResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendReceiptAdviceRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendReceiptAdviceResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendDespatchWithoutDocumentIdRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class sendDespatchWithoutDocumentIdResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class controlReceiptAdviceXMLRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class controlReceiptAdviceXMLResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getCreditActionsforCustomerRequest {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class getCreditActionsforCustomerResponse {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class DespatchWSClient : ClientBase<DespatchWS> {

        public DespatchWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public EntResponse[] sendDespatch(InputDocument[] documents) {
            return base.Channel.sendDespatch(new sendDespatchRequest { documents = documents }).@return;
        }

        public EntResponse[] updateDespatch(InputDocument[] documents) {
            return base.Channel.updateDespatch(new updateDespatchRequest { documents = documents }).@return;
        }

        public EntResponse controlDespatchXML(string despatchXML) {
            return base.Channel.controlDespatchXML(new controlDespatchXMLRequest { despatchXML = despatchXML }).@return;
        }

        public CreditCountResponse getCustomerCreditCount(string vkn_tckn) {
            return base.Channel.getCustomerCreditCount(new getCustomerCreditCountRequest { vkn_tckn = vkn_tckn }).@return;
        }

    }
}

using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.InvoiceWS {

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://invoiceservice.entegrator.com/", ConfigurationName = "InvoiceWS.InvoiceWS")]
    public interface InvoiceWS {

        [OperationContract(Action = "http://invoiceservice.entegrator.com/InvoiceWS/sendInvoiceRequest", ReplyAction = "http://invoiceservice.entegrator.com/InvoiceWS/sendInvoiceResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        sendInvoiceResponse sendInvoice(sendInvoiceRequest request);

        [OperationContract(Action = "http://invoiceservice.entegrator.com/InvoiceWS/controlInvoiceXMLRequest", ReplyAction = "http://invoiceservice.entegrator.com/InvoiceWS/controlInvoiceXMLResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        controlInvoiceXMLResponse controlInvoiceXML(controlInvoiceXMLRequest request);

        [OperationContract(Action = "http://invoiceservice.entegrator.com/InvoiceWS/sendAppResponseRequest", ReplyAction = "http://invoiceservice.entegrator.com/InvoiceWS/sendAppResponseResponse")]
        [XmlSerializerFormat(SupportFaults = true)]
        sendAppResponseResponse sendAppResponse(sendAppResponseRequest request);
    }

    [GeneratedCode("System.Xml", "4.8.4161.0")]
    [Serializable]
    [XmlType(Namespace = "http://invoiceservice.entegrator.com/")]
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
    [XmlType(Namespace = "http://invoiceservice.entegrator.com/")]
    public partial class EntResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string code { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string explanation { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string cause { get; set; }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendInvoice", WrapperNamespace = "http://invoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class sendInvoiceRequest {
        [MessageBodyMember(Namespace = "http://invoiceservice.entegrator.com/", Order = 0)]
        [XmlElement("documents")]
        public InputDocument[] documents;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendInvoiceResponse", WrapperNamespace = "http://invoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class sendInvoiceResponse {
        [MessageBodyMember(Namespace = "http://invoiceservice.entegrator.com/", Order = 0)]
        [XmlElement("return")]
        public EntResponse[] @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "controlInvoiceXML", WrapperNamespace = "http://invoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class controlInvoiceXMLRequest {
        [MessageBodyMember(Namespace = "http://invoiceservice.entegrator.com/", Order = 0)]
        public string invoiceXML;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "controlInvoiceXMLResponse", WrapperNamespace = "http://invoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class controlInvoiceXMLResponse {
        [MessageBodyMember(Namespace = "http://invoiceservice.entegrator.com/", Order = 0)]
        public EntResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendAppResponse", WrapperNamespace = "http://invoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class sendAppResponseRequest {
        [MessageBodyMember(Namespace = "http://invoiceservice.entegrator.com/", Order = 0)]
        public string documentUUID;
        [MessageBodyMember(Namespace = "http://invoiceservice.entegrator.com/", Order = 1)]
        public string response;
        [MessageBodyMember(Namespace = "http://invoiceservice.entegrator.com/", Order = 2)]
        public string explanation;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "sendAppResponseResponse", WrapperNamespace = "http://invoiceservice.entegrator.com/", IsWrapped = true)]
    public partial class sendAppResponseResponse {
        [MessageBodyMember(Namespace = "http://invoiceservice.entegrator.com/", Order = 0)]
        public EntResponse @return;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class InvoiceWSClient : ClientBase<InvoiceWS> {

        public InvoiceWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public EntResponse[] sendInvoice(InputDocument[] documents) {
            return base.Channel.sendInvoice(new sendInvoiceRequest { documents = documents }).@return;
        }

        public EntResponse controlInvoiceXML(string invoiceXML) {
            return base.Channel.controlInvoiceXML(new controlInvoiceXMLRequest { invoiceXML = invoiceXML }).@return;
        }

        public EntResponse sendAppResponse(string documentUUID, string response, string explanation) {
            return base.Channel.sendAppResponse(new sendAppResponseRequest { documentUUID = documentUUID, response = response, explanation = explanation }).@return;
        }
    }
}

using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.InvoiceWsEdm {

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "InvoiceWsEdm.EFaturaEDMPort")]
    public interface EFaturaEDMPort {

        [OperationContract(Action = "http://tempuri.org/Login", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        LoginResponse1 Login(LoginRequest1 request);

        [OperationContract(Action = "http://tempuri.org/GetInvoiceStatus", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        GetInvoiceStatusResponse1 GetInvoiceStatus(GetInvoiceStatusRequest1 request);

        [OperationContract(Action = "http://tempuri.org/SendInvoiceResponseWithServerSign", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        SendInvoiceResponseWithServerSignResponse1 SendInvoiceResponseWithServerSign(SendInvoiceResponseWithServerSignRequest1 request);

        [OperationContract(Action = "http://tempuri.org/GetInvoice", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        GetInvoiceResponse1 GetInvoice(GetInvoiceRequest1 request);

        [OperationContract(Action = "http://tempuri.org/CheckUser", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        CheckUserResponse1 CheckUser(CheckUserRequest1 request);

        [OperationContract(Action = "http://tempuri.org/SendInvoice", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        SendInvoiceResponse1 SendInvoice(SendInvoiceRequest1 request);

    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class LoginRequest1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public LoginRequest LoginRequest;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class LoginResponse1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public LoginResponse LoginResponse;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class GetInvoiceStatusRequest1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public GetInvoiceStatusRequest GetInvoiceStatusRequest;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class GetInvoiceStatusResponse1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public GetInvoiceStatusResponse GetInvoiceStatusResponse;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class SendInvoiceResponseWithServerSignRequest1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public SendInvoiceResponseWithServerSignRequest SendInvoiceResponseWithServerSignRequest;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class SendInvoiceResponseWithServerSignResponse1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public SendInvoiceResponseWithServerSignResponse SendInvoiceResponseWithServerSignResponse;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class GetInvoiceRequest1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public GetInvoiceRequest GetInvoiceRequest;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class GetInvoiceResponse1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public GetInvoiceResponse GetInvoiceResponse;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class CheckUserRequest1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public CheckUserRequest CheckUserRequest;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class CheckUserResponse1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public CheckUserResponse CheckUserResponse;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class SendInvoiceRequest1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public SendInvoiceRequest SendInvoiceRequest;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(IsWrapped = false)]
    public partial class SendInvoiceResponse1 {
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public SendInvoiceResponse SendInvoiceResponse;
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class REQUEST : INotifyPropertyChanged {
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)] public REQUEST_HEADERType REQUEST_HEADER { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class REQUEST_HEADERType {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string SESSION_ID { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string CLIENT_TXN_ID { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public DateTime ACTION_DATE { get; set; }
        [XmlIgnore] public bool ACTION_DATESpecified { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string REASON { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string APPLICATION_NAME { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string HOSTNAME { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string CHANNEL_NAME { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string COMPRESSED { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class REQUEST_RETURNType {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public int RETURN_CODE { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class base64Binary {
        [XmlText(DataType = "base64Binary")] public byte[] Value { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class INVOICEHEADER {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string SENDER { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string RECEIVER { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string FROM { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string TO { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string SUPPLIER { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string CUSTOMER { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string PROFILEID { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string ISSUE_DATE { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string INVOICE_TYPE { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string CURRENCY { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string PAYABLE_AMOUNT { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string EARCHIVE { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string CDATE { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string ENVELOPE_IDENTIFIER { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class INVOICE {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public INVOICEHEADER HEADER { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public base64Binary CONTENT { get; set; }
        [XmlAttribute] public string UUID { get; set; }
        [XmlAttribute] public string ID { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class GIBUSER {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string IDENTIFIER { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string ALIAS { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string TITLE { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string TYPE { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string UNIT { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string ALIAS_CREATION_TIME { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class LoginRequest : REQUEST {
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)] public string USER_NAME { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)] public string PASSWORD { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class LoginResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string SESSION_ID { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class GetInvoiceStatusRequest : REQUEST {
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)] public INVOICE INVOICE { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class GetInvoiceStatusResponseINVOICE_STATUS {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string STATUS { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string STATUS_DESCRIPTION { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string GIB_STATUS_CODE { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string GIB_STATUS_DESCRIPTION { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string RESPONSE_CODE { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string RESPONSE_DESCRIPTION { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class GetInvoiceStatusResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public GetInvoiceStatusResponseINVOICE_STATUS INVOICE_STATUS { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class SendInvoiceResponseWithServerSignRequest : REQUEST {
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)] public string STATUS { get; set; }
        [XmlElement("INVOICE", Form = XmlSchemaForm.Unqualified, Order = 1)] public INVOICE[] INVOICE { get; set; }
        [XmlElement("DESCRIPTION", Form = XmlSchemaForm.Unqualified, Order = 2)] public string[] DESCRIPTION { get; set; }
        [XmlElement("CREATERETURNINVOICE", Form = XmlSchemaForm.Unqualified, Order = 3)] public bool[] CREATERETURNINVOICE { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class SendInvoiceResponseWithServerSignResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public REQUEST_RETURNType REQUEST_RETURN { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public enum INVOICE_CONTENT_TYPE {
        PDF,
        ZIPPED_UBL_TR_XML,
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class GetInvoiceRequest : REQUEST {
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)] public GetInvoiceRequestINVOICE_SEARCH_KEY INVOICE_SEARCH_KEY { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)] public string HEADER_ONLY { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 2)] public INVOICE_CONTENT_TYPE INVOICE_CONTENT_TYPE { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class GetInvoiceRequestINVOICE_SEARCH_KEY {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public int LIMIT { get; set; }
        [XmlIgnore] public bool LIMITSpecified { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string DIRECTION { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string UUID { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string ID { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public DateTime CR_START_DATE { get; set; }
        [XmlIgnore] public bool CR_START_DATESpecified { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public DateTime CR_END_DATE { get; set; }
        [XmlIgnore] public bool CR_END_DATESpecified { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class GetInvoiceResponse {
        [XmlElement("INVOICE", Form = XmlSchemaForm.Unqualified)] public INVOICE[] INVOICE { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class CheckUserRequest : REQUEST {
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)] public GIBUSER USER { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class CheckUserResponse {
        [XmlElement("USER", Form = XmlSchemaForm.Unqualified)] public GIBUSER[] USER { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class SendInvoiceRequest : REQUEST {
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)] public SendInvoiceRequestSENDER SENDER { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)] public SendInvoiceRequestRECEIVER RECEIVER { get; set; }
        [XmlElement("INVOICE", Form = XmlSchemaForm.Unqualified, Order = 2)] public INVOICE[] INVOICE { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class SendInvoiceRequestSENDER {
        [XmlAttribute] public string vkn { get; set; }
        [XmlAttribute] public string alias { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class SendInvoiceRequestRECEIVER {
        [XmlAttribute] public string vkn { get; set; }
        [XmlAttribute] public string alias { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class SendInvoiceResponse {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public REQUEST_RETURNType REQUEST_RETURN { get; set; }
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://tempuri.org/")]
    public enum ArchiveInvoiceRequestARCHIVEValue {
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://tempuri.org/")]
    public enum MarkEnvelopeRequestMARKValue {
    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class GetEnvelopeRequestENVELOPE_SEARCH_KEY {

    }

    [GeneratedCode("System.Xml", "4.8.9032.0")]
    [Serializable]
    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class INVOICEMODEL {

    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public partial class EFaturaEDMPortClient : ClientBase<EFaturaEDMPort> {

        public EFaturaEDMPortClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public LoginResponse Login(LoginRequest LoginRequest) {
            return base.Channel.Login(new LoginRequest1 { LoginRequest = LoginRequest }).LoginResponse;
        }

        public GetInvoiceStatusResponse GetInvoiceStatus(GetInvoiceStatusRequest GetInvoiceStatusRequest) {
            return base.Channel.GetInvoiceStatus(new GetInvoiceStatusRequest1 { GetInvoiceStatusRequest = GetInvoiceStatusRequest }).GetInvoiceStatusResponse;
        }

        public SendInvoiceResponseWithServerSignResponse SendInvoiceResponseWithServerSign(SendInvoiceResponseWithServerSignRequest SendInvoiceResponseWithServerSignRequest) {
            return base.Channel.SendInvoiceResponseWithServerSign(new SendInvoiceResponseWithServerSignRequest1 { SendInvoiceResponseWithServerSignRequest = SendInvoiceResponseWithServerSignRequest }).SendInvoiceResponseWithServerSignResponse;
        }

        public INVOICE[] GetInvoice(GetInvoiceRequest GetInvoiceRequest) {
            return base.Channel.GetInvoice(new GetInvoiceRequest1 { GetInvoiceRequest = GetInvoiceRequest }).GetInvoiceResponse.INVOICE;
        }

        public GIBUSER[] CheckUser(CheckUserRequest CheckUserRequest) {
            return base.Channel.CheckUser(new CheckUserRequest1 { CheckUserRequest = CheckUserRequest }).CheckUserResponse.USER;
        }

        public SendInvoiceResponse SendInvoice(SendInvoiceRequest SendInvoiceRequest) {
            return base.Channel.SendInvoice(new SendInvoiceRequest1 { SendInvoiceRequest = SendInvoiceRequest }).SendInvoiceResponse;
        }

    }
}

    using System.ComponentModel;
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;

namespace ObroTia.InvoiceWsEdm
{
    /// <remarks/>
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [Serializable()]
    [XmlType(Namespace = "http://tempuri.org/")]
    public class GetEnvelopeStatusRequest : REQUEST
    {

        private GetEnvelopeStatusRequestENVELOPE[] eNVELOPEField;

        /// <remarks/>
        [XmlElement("ENVELOPE", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public GetEnvelopeStatusRequestENVELOPE[] ENVELOPE
        {
            get
            {
                return this.eNVELOPEField;
            }
            set
            {
                this.eNVELOPEField = value;
                this.RaisePropertyChanged("ENVELOPE");
            }
        }
    }

    /// <remarks/>
    [Serializable()]
    [XmlType(AnonymousType = true, Namespace = "http://tempuri.org/")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    public class GetEnvelopeStatusRequestENVELOPE : System.ComponentModel.INotifyPropertyChanged
    {

        private string iNSTANCEIDENTIFIERField;

        /// <remarks/>
        [XmlAttribute(DataType = "token")]
        public string INSTANCEIDENTIFIER
        {
            get
            {
                return this.iNSTANCEIDENTIFIERField;
            }
            set
            {
                this.iNSTANCEIDENTIFIERField = value;
                this.RaisePropertyChanged("INSTANCEIDENTIFIER");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

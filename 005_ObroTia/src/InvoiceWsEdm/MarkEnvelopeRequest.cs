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
    public class MarkEnvelopeRequest : REQUEST
    {

        private MarkEnvelopeRequestMARK mARKField;

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public MarkEnvelopeRequestMARK MARK
        {
            get
            {
                return this.mARKField;
            }
            set
            {
                this.mARKField = value;
                this.RaisePropertyChanged("MARK");
            }
        }
    }

    /// <remarks/>
    [Serializable()]
    [XmlType(AnonymousType = true, Namespace = "http://tempuri.org/")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    public class MarkEnvelopeRequestMARK : System.ComponentModel.INotifyPropertyChanged
    {

        private MarkEnvelopeRequestMARKENVELOPE[] eNVELOPEField;

        private MarkEnvelopeRequestMARKValue valueField;

        private bool valueFieldSpecified;

        /// <remarks/>
        [XmlElement("ENVELOPE", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public MarkEnvelopeRequestMARKENVELOPE[] ENVELOPE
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

        /// <remarks/>
        [XmlAttribute()]
        public MarkEnvelopeRequestMARKValue value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
                this.RaisePropertyChanged("value");
            }
        }

        /// <remarks/>
        [XmlIgnore()]
        public bool valueSpecified
        {
            get
            {
                return this.valueFieldSpecified;
            }
            set
            {
                this.valueFieldSpecified = value;
                this.RaisePropertyChanged("valueSpecified");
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

    /// <remarks/>
    [Serializable()]
    [XmlType(AnonymousType = true, Namespace = "http://tempuri.org/")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    public class MarkEnvelopeRequestMARKENVELOPE : System.ComponentModel.INotifyPropertyChanged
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

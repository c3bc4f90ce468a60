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
    public class ArchiveInvoiceRequest : REQUEST
    {

        private ArchiveInvoiceRequestARCHIVE aRCHIVEField;

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public ArchiveInvoiceRequestARCHIVE ARCHIVE
        {
            get
            {
                return this.aRCHIVEField;
            }
            set
            {
                this.aRCHIVEField = value;
                this.RaisePropertyChanged("ARCHIVE");
            }
        }
    }

    /// <remarks/>
    [Serializable()]
    [XmlType(AnonymousType = true, Namespace = "http://tempuri.org/")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    public class ArchiveInvoiceRequestARCHIVE : System.ComponentModel.INotifyPropertyChanged
    {

        private INVOICE[] iNVOICEField;

        private ArchiveInvoiceRequestARCHIVEValue valueField;

        private bool valueFieldSpecified;

        /// <remarks/>
        [XmlElement("INVOICE", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public INVOICE[] INVOICE
        {
            get
            {
                return this.iNVOICEField;
            }
            set
            {
                this.iNVOICEField = value;
                this.RaisePropertyChanged("INVOICE");
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        public ArchiveInvoiceRequestARCHIVEValue value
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
}

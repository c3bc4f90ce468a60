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
    public class EmailInvoiceRequest : REQUEST
    {

        private INVOICE[] iNVOICEField;

        private string eMAILSField;

        private INVOICE_CONTENT_TYPE iNVOICE_CONTENT_TYPEField;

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
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "token", Order = 1)]
        public string EMAILS
        {
            get
            {
                return this.eMAILSField;
            }
            set
            {
                this.eMAILSField = value;
                this.RaisePropertyChanged("EMAILS");
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 2)]
        public INVOICE_CONTENT_TYPE INVOICE_CONTENT_TYPE
        {
            get
            {
                return this.iNVOICE_CONTENT_TYPEField;
            }
            set
            {
                this.iNVOICE_CONTENT_TYPEField = value;
                this.RaisePropertyChanged("INVOICE_CONTENT_TYPE");
            }
        }
    }
}

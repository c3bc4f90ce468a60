    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.ComponentModel;

namespace ObroTia.InvoiceWsEdm
{
    /// <remarks/>
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [Serializable()]
    [XmlType(Namespace = "http://tempuri.org/")]
    public class DeCancelInvoiceRequest : REQUEST
    {

        private INVOICE[] iNVOICEField;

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
    }
}

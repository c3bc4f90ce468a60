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
    public class LoadInvoiceRequestModel : REQUEST
    {

        private INVOICEMODEL iNVOICEField;

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public INVOICEMODEL INVOICE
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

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
    public class ObjectionInvoiceRequest : REQUEST
    {

        private INVOICE iNVOICEField;

        private string oBJECTION_DOCUMENT_NOField;

        private System.Nullable<System.DateTime> oBJECTION_DOCUMENT_DATEField;

        private string oBJECTION_METHODField;

        private string oBJECTION_DESCRIPTIONField;

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public INVOICE INVOICE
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
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 1)]
        public string OBJECTION_DOCUMENT_NO
        {
            get
            {
                return this.oBJECTION_DOCUMENT_NOField;
            }
            set
            {
                this.oBJECTION_DOCUMENT_NOField = value;
                this.RaisePropertyChanged("OBJECTION_DOCUMENT_NO");
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true, Order = 2)]
        public System.Nullable<System.DateTime> OBJECTION_DOCUMENT_DATE
        {
            get
            {
                return this.oBJECTION_DOCUMENT_DATEField;
            }
            set
            {
                this.oBJECTION_DOCUMENT_DATEField = value;
                this.RaisePropertyChanged("OBJECTION_DOCUMENT_DATE");
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 3)]
        public string OBJECTION_METHOD
        {
            get
            {
                return this.oBJECTION_METHODField;
            }
            set
            {
                this.oBJECTION_METHODField = value;
                this.RaisePropertyChanged("OBJECTION_METHOD");
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 4)]
        public string OBJECTION_DESCRIPTION
        {
            get
            {
                return this.oBJECTION_DESCRIPTIONField;
            }
            set
            {
                this.oBJECTION_DESCRIPTIONField = value;
                this.RaisePropertyChanged("OBJECTION_DESCRIPTION");
            }
        }
    }
}

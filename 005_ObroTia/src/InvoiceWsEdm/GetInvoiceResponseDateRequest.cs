    using System.ComponentModel;
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;

namespace ObroTia.InvoiceWsEdm
{
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [Serializable()]
    [XmlType(Namespace = "http://tempuri.org/")]
    public class GetInvoiceResponseDateRequest : REQUEST
    {

        private GetInvoiceResponseDateRequestINVOICERESPONSEDATE_SEARCH_KEY iNVOICERESPONSEDATE_SEARCH_KEYField;

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public GetInvoiceResponseDateRequestINVOICERESPONSEDATE_SEARCH_KEY INVOICERESPONSEDATE_SEARCH_KEY
        {
            get
            {
                return this.iNVOICERESPONSEDATE_SEARCH_KEYField;
            }
            set
            {
                this.iNVOICERESPONSEDATE_SEARCH_KEYField = value;
                this.RaisePropertyChanged("INVOICERESPONSEDATE_SEARCH_KEY");
            }
        }
    }

    /// <remarks/>
    [Serializable()]
    [XmlType(AnonymousType = true, Namespace = "http://tempuri.org/")]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    public class GetInvoiceResponseDateRequestINVOICERESPONSEDATE_SEARCH_KEY : System.ComponentModel.INotifyPropertyChanged
    {

        private System.DateTime iNVOICERESPONSESTARTDATEField;

        private System.DateTime iNVOICERESPONSEENDDATEField;

        private string iNVOICENUMBERField;

        private string cOMPANYTAXNUMBERField;

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public System.DateTime INVOICERESPONSESTARTDATE
        {
            get
            {
                return this.iNVOICERESPONSESTARTDATEField;
            }
            set
            {
                this.iNVOICERESPONSESTARTDATEField = value;
                this.RaisePropertyChanged("INVOICERESPONSESTARTDATE");
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 1)]
        public System.DateTime INVOICERESPONSEENDDATE
        {
            get
            {
                return this.iNVOICERESPONSEENDDATEField;
            }
            set
            {
                this.iNVOICERESPONSEENDDATEField = value;
                this.RaisePropertyChanged("INVOICERESPONSEENDDATE");
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "token", Order = 2)]
        public string INVOICENUMBER
        {
            get
            {
                return this.iNVOICENUMBERField;
            }
            set
            {
                this.iNVOICENUMBERField = value;
                this.RaisePropertyChanged("INVOICENUMBER");
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "token", Order = 3)]
        public string COMPANYTAXNUMBER
        {
            get
            {
                return this.cOMPANYTAXNUMBERField;
            }
            set
            {
                this.cOMPANYTAXNUMBERField = value;
                this.RaisePropertyChanged("COMPANYTAXNUMBER");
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

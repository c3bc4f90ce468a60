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
    public class GetSessionInfoRequest : REQUEST
    {
        private string sESION_IDField;

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public string SESION_ID
        {
            get
            {
                return this.sESION_IDField;
            }
            set
            {
                this.sESION_IDField = value;
                this.RaisePropertyChanged("SESION_ID");
            }
        }
    }
}

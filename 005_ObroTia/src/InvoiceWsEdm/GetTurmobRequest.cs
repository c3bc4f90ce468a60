    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.ComponentModel;

namespace ObroTia.InvoiceWsEdm
{
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [Serializable()]
    [XmlType(Namespace = "http://tempuri.org/")]
    public class GetTurmobRequest : REQUEST
    {
        private string vKNField;

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "token", Order = 0)]
        public string VKN
        {
            get
            {
                return this.vKNField;
            }
            set
            {
                this.vKNField = value;
                this.RaisePropertyChanged("VKN");
            }
        }
    }
}

/*
 * Holds one column name and its value, both as text, which GetParameterCollection copies from each
 * catalog row of a parameter; both serialize as XML attributes.
 */
using System;
using System.Xml.Serialization;

namespace belteRio.DbObjectHelper {
    [Serializable()]
    public class ParameterField {
        /// <summary>
        /// Both start empty, not null, when the parameterless constructor is used, as the XML
        /// serializer does.
        /// </summary>
        private string _name = string.Empty;
        private string _value = string.Empty;


        public ParameterField() {}

        public ParameterField(string sname, string svalue) {
            _name = sname;
            _value = svalue;
        }

        [XmlAttribute()]
        public string FieldName {
            get { return _name; }
            set { _name = value; }
        }

        [XmlAttribute()]
        public string FieldValue {
            get { return _value; }
            set { _value = value; }
        }
    }
}

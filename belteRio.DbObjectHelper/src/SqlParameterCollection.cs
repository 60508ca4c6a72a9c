/*
 * Holds the raw catalog rows that GetParameterCollection reads for one procedure, one
 * SqlParameterData per parameter, with lookup by name and a filter for required parameters.
 * ProcedureName serializes as an XML attribute and DataList as elements, while Count is left out
 * of the XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace belteRio.DbObjectHelper
{
    [Serializable()]
    public class SqlParameterCollection
    {
        private string _procName = string.Empty;
        private List<SqlParameterData> _dataList = new List<SqlParameterData>();

        public SqlParameterCollection()
        {
        }

        [XmlAttribute()]
        public string ProcedureName
        {
            get { return _procName; }
            set { _procName = value; }
        }

        public List<SqlParameterData> DataList {
            get { return _dataList; }
            set { _dataList = value; }
        }

        public SqlParameterData this[int index]
        {
            get { return _dataList[index]; }
            set { _dataList[index] = value; }
        }

        [XmlIgnore()]
        public int Count {
            get { return _dataList.Count; }
        }

        /// <summary>
        /// Scans in list order and returns the first entry whose name compares equal under
        /// case-sensitive, culture-aware comparison; when none matches, data is null.
        /// </summary>
        public bool FindSqlParameterData(string name, out SqlParameterData data)
        {
            foreach (SqlParameterData spd in _dataList)
            {
                if (spd.Name.CompareTo(name) == 0)
                {
                    data = spd;
                    return true;
                }
            }
            data = null;
            return false;
        }

        /// <summary>
        /// Keeps the parameters whose isnullable and isoutparam fields are both "0". Each entry
        /// must carry both fields, as rows from the built-in catalog query do; otherwise FindField
        /// throws KeyNotFoundException.
        /// </summary>
        public List<SqlParameterData> GetRequiredParameters()
        {
            List<SqlParameterData> cpd = new List<SqlParameterData>();
            ParameterField fldopt;
            ParameterField fldout;


            foreach (SqlParameterData spd in _dataList)
            {
                fldopt = spd.FindField("isnullable");
                fldout = spd.FindField("isoutparam");
                if ((fldopt.FieldValue.CompareTo("0") == 0) && (fldout.FieldValue.CompareTo("0") == 0))
                {
                    cpd.Add(spd);
                }
            }
            return cpd;
        }
    }
}

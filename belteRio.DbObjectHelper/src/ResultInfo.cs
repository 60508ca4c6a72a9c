/*
 * Describes one column of a procedure's result: its name and the XML Schema type text that
 * GetResultList reads from the DataSet schema, both empty by default.
 */
using System;
using System.Xml.Serialization;

namespace belteRio.DbObjectHelper {
   [Serializable()]
   public class ResultInfo
   {
      private string _name = string.Empty;
      private string _xsType = string.Empty;

      public ResultInfo() { }
      public ResultInfo(string name, string xstype) {
         _name = name;
         _xsType = xstype;
      }

      public string Name {
         get { return _name; }
         set { _name = value; }
      }

      public string XSType {
         get { return _xsType; }
         set { _xsType = value; }
      }
   }
}

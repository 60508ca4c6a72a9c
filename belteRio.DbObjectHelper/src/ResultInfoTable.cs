/*
 * Holds one result table of a procedure, named as in the DataSet schema, with its columns in
 * schema order. The name defaults to "default" and the column list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace belteRio.DbObjectHelper {
   [Serializable()]
   public class ResultInfoTable
   {
      private string _name = "default";
      private List<ResultInfo> _resultInfos = new List<ResultInfo>();

      public ResultInfoTable() { }
      public ResultInfoTable(string name) {
         _name = name;
      }

      public string Name {
         get { return _name; }
         set { _name = value; }
      }

      public List<ResultInfo> ResultInfoList {
         get { return _resultInfos; }
         set { _resultInfos = value; }
      }
   }
}

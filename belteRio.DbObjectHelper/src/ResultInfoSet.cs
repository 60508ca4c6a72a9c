/*
 * Groups the result tables found under one DataSet element of a schema, as GetResultList fills it.
 * The name defaults to "default" and the table list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace belteRio.DbObjectHelper {
   [Serializable()]
   public class ResultInfoSet {
      private string _name = "default";
      private List<ResultInfoTable> _tables = new List<ResultInfoTable>();

      public ResultInfoSet() { }
      public ResultInfoSet(string name) {
         _name = name;
      }

      public string Name {
         get { return _name; }
         set { _name = value; }
      }

      public List<ResultInfoTable> ResultInfoTables {
         get { return _tables; }
         set { _tables = value; }
      }
   }
}

/*
 * Describes one stored procedure parameter as GetParameters in SQLServerProcProcessor reads it:
 * name, type name, numeric type code, length and output flag. GetProcedureResultSet later turns it
 * back into a SqlParameter by TypeId and Name. Under the XML serializer, Length and IsOutParameter
 * become attributes and the rest become elements.
 */
using System;
using System.Xml.Serialization;

namespace belteRio.DbObjectHelper
{
   [Serializable()]
   public class ParamInfo
   {
      private string _id;
      private string _name;
      private int _typeId;
      private string _type;
      private int _length;
      private bool _isOutParam;

      public ParamInfo()
      {
      }

      /// <summary>
      /// Sets only ID, name and type name; TypeId and Length stay 0 and IsOutParameter stays false
      /// until assigned.
      /// </summary>
      public ParamInfo(string sId, string sName, string sType)
      {
         _id = sId;
         _name = sName;
         _type = sType;
      }

      public string ID
      {
         get { return _id; }
         set { _id = value; }
      }

      [XmlAttribute()]
      public int Length
      {
         get { return _length; }
         set { _length = value; }
      }

      public string Name
      {
         get { return _name; }
         set { _name = value; }
      }

      public int TypeId
      {
         get { return _typeId; }
         set { _typeId = value; }
      }

      public string TypeName
      {
         get { return _type; }
         set { _type = value; }
      }

      [XmlAttribute()]
      public bool IsOutParameter
      {
         get { return _isOutParam; }
         set { _isOutParam = value; }
      }

      /// <summary>
      /// A list of parameters therefore shows by name; this is null when no name was ever set.
      /// </summary>
      public override string ToString()
      {
         return _name;
      }
   }
}

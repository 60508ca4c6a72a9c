using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace belteRio.DbObjectHelper
{
   /// <summary>
   /// Holds one catalogue row for a parameter, keyed by column name; a name may be stored only
   /// once, so adding the same column twice throws.
   /// </summary>
   [Serializable()]
   public class SqlParameterData
   {
      private string _name = string.Empty;
      private Dictionary<string, ParameterField> _fields = new Dictionary<string, ParameterField>();

      public SqlParameterData()
      {
      }

      public string Name
      {
         get { return _name; }
         set { _name = value; }
      }

      /// <summary>
      /// Builds a fresh array on each read, so changes to it never reach the stored fields; the XML
      /// serializer hands the items it reads back through the setter.
      /// </summary>
      public ParameterField[] Fields
      {
         get 
         { 
            List<ParameterField> fd = new List<ParameterField>();
            ParameterField pf;

            foreach (string key in _fields.Keys)
            {
               if (_fields.TryGetValue(key, out pf))
               {
                  fd.Add(pf);
               }
            }

            return fd.ToArray(); 
         }
         // Adds to the existing fields rather than replacing them, and throws on a repeated field
         // name.
         set 
         { 
            foreach (ParameterField pf in value)
            {
               AddFieldData(pf.FieldName, pf);
            }
         }
      }

      public void AddFieldData(string name, ParameterField pf)
      {
         _fields.Add(name, pf);
      }

      public void AddFieldData(ParameterField pf)
      {
         _fields.Add(pf.FieldName, pf);
      }

      /// <summary>
      /// Throws KeyNotFoundException when the name is absent.
      /// </summary>
      public ParameterField FindField(string name)
      {
         return _fields[name];
      }
   }
}

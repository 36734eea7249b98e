/*
 * Holds one table's column values by name for an insert or update, keyed case-insensitively by
 * lowercasing. For example, SetValue("CustNo", x) followed by GetValue("CUSTNO") returns x, and a
 * missing key returns null. Writing FieldDictionary directly bypasses the lowercasing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObviNo.Connectors.DBF
{
    public class ProTable
    {
        public string Name { get; set; }

        public Dictionary<string, object> FieldDictionary { get; set; }

        public ProTable(string name)
        {
            FieldDictionary = new Dictionary<string, object>();
            Name = name;
        }

        public void SetValue(string key, object value)
        {
            FieldDictionary[key.ToLower()] = value;
        }

        public object GetValue(string key)
        {
            return FieldDictionary.ContainsKey(key.ToLower()) ? FieldDictionary[key.ToLower()] : null;
        }

        public List<string> GetKeys()
        {
            return FieldDictionary.Keys.ToList();
        }
    }
}

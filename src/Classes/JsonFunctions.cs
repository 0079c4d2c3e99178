/*
 * Turns JSON whose top level is an object of arrays of objects into one DataTable of string
 * columns. For each array, it first adds a column for every key not seen yet, then adds one row
 * per object, so later arrays share the earlier columns.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web.Script.Serialization;

namespace JsonFunctions
{
    public class JsonFunctions
    {
        /// <summary>
        /// {"a":[{..},{..}]} to a table: a row for each object, a string column for each key.
        /// </summary>
        public static DataTable JsonToDataTable(string json)
        {
            DataTable dt = new DataTable();
            Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            foreach (object list in root.Values)
            {
                // Every top-level value must deserialize to an array of objects; any other value
                // throws at this cast.
                foreach (Dictionary<string, object> item in (ArrayList)list)
                {
                    foreach (string key in item.Keys)
                    {
                        if (!dt.Columns.Contains(key))
                        {
                            dt.Columns.Add(key, typeof(string));
                        }
                    }
                }
                foreach (Dictionary<string, object> item in (ArrayList)list)
                {
                    DataRow dr = dt.NewRow();
                    foreach (KeyValuePair<string, object> pair in item)
                    {
                        // A key missing from an object leaves its cell DBNull, while a JSON null
                        // becomes an empty string: [{"a":1},{"b":null}] gives rows (a "1", b
                        // DBNull) and (a DBNull, b "").
                        dr[pair.Key] = pair.Value == null ? "" : pair.Value.ToString();
                    }
                    dt.Rows.Add(dr);
                }
            }
            return dt;
        }
    }
}

using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Dalvidex.Runtime.Core.Connectors
{
    /// <summary>
    /// The rows of a JSON connection's reply, held in memory. The reply has its rows under
    /// "##ROWS##" (a bare JSON array or a WCF "d" member moved there): an array of row objects, or
    /// an object whose "results" array holds them, or a single row object. A reply without
    /// "##ROWS##" is itself one row. Field names come in the order they first appear; a field a row
    /// lacks reads as null, and nested objects or arrays stay JSON tokens.
    /// </summary>
    public class CDalvidexJsonDataReader : CDalvidexDisconnectedDataReader
    {
        public void LoadData(JObject Data)
        {
            m_lstFields.Clear();
            m_lstTypes.Clear();
            m_rows.Clear();
            m_nCurrentRow = -1;
            m_bOpen = true;
            if (Data == null)
                return;

            JToken rows = Data.TryGetValue("##ROWS##", out JToken token) ? token : Data;
            if (rows is JObject && ((JObject)rows)["results"] is JArray)
                rows = ((JObject)rows)["results"];

            List<JObject> lstRows = new List<JObject>();
            if (rows is JArray)
            {
                foreach (JToken row in (JArray)rows)
                    if (row is JObject)
                        lstRows.Add((JObject)row);
            }
            else if (rows is JObject)
                lstRows.Add((JObject)rows);

            foreach (JObject row in lstRows)
                foreach (JProperty prop in row.Properties())
                    if (!m_lstFields.Contains(prop.Name))
                    {
                        m_lstFields.Add(prop.Name);
                        m_lstTypes.Add(typeof(object));
                    }

            foreach (JObject row in lstRows)
            {
                object[] values = new object[m_lstFields.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    JToken value = row[m_lstFields[i]];
                    values[i] = value is JValue ? ((JValue)value).Value : value;
                }
                m_rows.Add(values);
            }
        }
    } // CDalvidexJsonDataReader
}

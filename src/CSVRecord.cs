/*
 * Holds one CSV row as string values keyed by schema id. CSVRecord builds one CSVItem per CSVField
 * in the schema, values are set and read by id, and ToCSVLine joins them. CSVField also supplies
 * each column's heading text, and InstrumentHeader keeps the model, serial and firmware strings
 * split out of an instrument's identification text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BrinoVia
{
    public class CSVRecord
    {
        private Dictionary<string, CSVItem> _fields;

        public CSVRecord(Dictionary<string, CSVField> schema)
        {
            _fields = new Dictionary<string, CSVItem>();
            foreach (string key in schema.Keys)
            {
                CSVItem item = new CSVItem(schema[key]);
                _fields.Add(key, item);
            }
        }

        /// <summary>
        /// An id that is not in the schema throws KeyNotFoundException, so this never adds a
        /// column.
        /// </summary>
        public void SetValue(string id, string value)
        {
            _fields[id].value = value;
        }

        public string GetValue(string id)
        {
            return _fields[id].value;
        }

        public string ToCSVLine()
        {
            string s = "";
            string comma = "";
            // Columns follow the enumeration order of _fields, and each value starts out as an
            // empty string. The comma goes in front of every value after the first, so values a
            // and b give "a","b".
            foreach (string key in _fields.Keys)
            {
                s = s + comma + "\"" + _fields[key].value + "\"";
                comma = ",";
            }
            return s;
        }
    }

    public class CSVItem
    {
        private CSVField _field;
        public string value { get; set; }
        public string id { get { return _field.id; } }
        public string heading { get { return _field.ToString(); } }

        public CSVItem(CSVField field)
        {
            _field = field;
            value = "";
        }
    }

    public class CSVField
    {
        public string id { get; set; }
        public string desc { get; set; }
        public string unit { get; set; }
        public bool mask { get; set; }

        public CSVField(string id, string desc, string unit)
        {
            this.id = id;
            this.desc = desc;
            this.unit = unit;
            this.mask = false;
        }

        public override string ToString()
        {
            string s = desc;
            // An empty desc falls back to id, and a non-empty unit is appended after a space, so
            // "Frequency" with "Hz" gives "Frequency Hz".
            if (s.Length == 0) { s = id; }
            if (unit.Length > 0) { s = s + " " + unit; }
            return s;
        }
    }

    public class InstrumentHeader
    {
        public string model { get; set; }
        public string serial { get; set; }
        public string firmwareVersion { get; set; }

        public InstrumentHeader()
        {
            model = null;
            serial = null;
            firmwareVersion = null;
        }

        public bool valid { get { return (model != null && serial != null); } }

        public virtual void DecodeModelVersion(string testerValue)
        {
            // For "Meter v1.2", rHasVersion strips from the whitespace before v to the end,
            // leaving model "Meter". rJustVersion strips through that " v", leaving "1.2". Text
            // with no whitespace-v pair becomes the whole model, with an empty version.
            Regex rHasVersion = new Regex(@"\sv.+$", RegexOptions.IgnoreCase);
            Regex rJustVersion = new Regex(@"^.+\sv", RegexOptions.IgnoreCase);

            model = rHasVersion.Replace(testerValue, "");
            firmwareVersion = rJustVersion.IsMatch(testerValue) ? rJustVersion.Replace(testerValue, "") : "";
        }

    }

}

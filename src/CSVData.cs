/*
 * Collects instrument readings as a table: a schema of named columns is declared first, then rows
 * are built one at a time and written out as CSV lines under a quoted header row. NewRecord starts
 * a row built from the schema, SetValue fills the open row, and CloseRecord or Close moves it into
 * the stored list; a row still open is not written by ToCSVLines. SquishData can then merge rows
 * that share the same values in the mask columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoVia
{
    public class CSVData
    {
        /// <summary>
        /// Schema columns keyed by id; heading order follows this dictionary's key enumeration.
        /// </summary>
        private Dictionary<String, CSVField> _fields;
        private List<CSVRecord> _records;
        private CSVRecord _currentRecord;

        public int Count
        {
            get { return _records.Count; }
        }

        public CSVData()
        {
            Clear();
        }

        public void Clear()
        {
            _fields = new Dictionary<string, CSVField>();
            _records = new List<CSVRecord>();
            _currentRecord = null;
        }

        public void ClearRecords()
        {
            // This one clears the records but not the format
            // Handy for repeated uploads of the same type
            //
            _records = new List<CSVRecord>();
            _currentRecord = null;
        }

        public void AddSchemaField(string id, string desc, string unit, bool mask)
        {
            CSVField f = new CSVField(id, desc, unit);
            f.mask = mask;
            // A duplicate id makes Dictionary.Add throw ArgumentException.
            _fields.Add(id, f);
        }

        public void AddSchemaField(string id, string desc, string unit)
        {
            _fields.Add(id, new CSVField(id, desc, unit));
        }

        public void AddRecord(CSVRecord record)
        {
            _records.Add(record);
        }

        public void CloseRecord()
        {
            if (_currentRecord != null)
            {
                _records.Add(_currentRecord);
                _currentRecord = null;
            }
        }

        public void NewRecord()
        {
            // Closes any open row first, so repeated calls store each row in turn.
            CloseRecord();
            _currentRecord = new CSVRecord(_fields);
         }

        public void Close()
        {
            CloseRecord();
        }

        public void SetValue(string id, string value)
        {
            // Values set while no row is open are dropped silently.
            if (_currentRecord != null) _currentRecord.SetValue(id, value);
        }

        public List<string> ToCSVLines()
        {
            List<String> l = new List<String>();
            string[] heads = GetHeadings();
            // The header row always comes first, so an empty table still yields one line.
            l.Add(Array2CSVLine(heads));
            foreach (CSVRecord record in _records)
            {
                l.Add(record.ToCSVLine());
            }
            return l;
        }

        public void SquishData()
        {
            // Combine successive records where mask values are the same.
            //
            Console.WriteLine("!");
            int n = _records.Count;
            List<String> mask = new List<string>();
            List<String> data = new List<string>();
            foreach(String key in _fields.Keys)
            {
                if (_fields[key].mask)
                {
                    mask.Add(key);
                }
                else
                {
                    data.Add(key);
                }
            }

            String v;
            bool bMatch;
            bool bEmpty;

            // For each row i from the second on, the first other row j, earlier or later, with
            // equal mask values and no data column filled in both receives i's data. Example: rows
            // A (Voltage 230, Current empty) and B (Voltage empty, Current 5) with the same mask:
            // B's 5 moves into A and B is left empty.
            for (int i = 1; i < n; i++)
            {
                for(int j = 0; j < n; j++)
                {
                    if (i != j)
                    {
                        // test for matching mask fields
                        //
                        bMatch = true;
                        // With no mask columns every pair counts as a match.
                        foreach(String m in mask)
                        {
                            if (_records[i].GetValue(m).Equals(_records[j].GetValue(m)) == false)
                            {
                                bMatch = false;
                                break;
                            }
                        }
                        if (bMatch)
                        {
                            // test for empty data fields
                            //
                            bEmpty = true;
                            foreach (String d in data)
                            {
                                if (_records[i].GetValue(d).Equals("") == false && _records[j].GetValue(d).Equals("") == false)
                                {
                                    bEmpty = false;
                                    break;
                                }
                            }

                            // True when no data column is filled in both rows, so the merge
                            // overwrites nothing.
                            if (bEmpty)
                            {
                                // squash values into j, clear values in i
                                //
                                v = "";
                                foreach (String d in data)
                                {
                                    v = _records[i].GetValue(d);
                                    if (v.Equals("") == false)
                                    {
                                        _records[j].SetValue(d, v);
                                        _records[i].SetValue(d, "");
                                    }
                                }
                                // Row i is merged into at most one row, then the search moves to
                                // the next i.
                                break;
                            }
                        }
                    }
                }
            }

            // Prune empty records
            //
            for(int i = (n-1); i > 0; i -- )
            {
                // Walking backwards keeps lower indexes valid during RemoveAt; the loop stops at
                // 1, so the first row is never removed even when its data is empty.
                bEmpty = true;
                foreach (String d in data)
                {
                    if (_records[i].GetValue(d).Equals("") == false)
                    {
                        bEmpty = false;
                        break;
                    }
                }
                if (bEmpty)
                {
                    _records.RemoveAt(i);
                }
            }

        }

        private String[] GetHeadings()
        {
            List<String> l = new List<string>();
            foreach(string key in _fields.Keys)
            {
                l.Add(_fields[key].ToString()); 
            }
            return l.ToArray();
        }

        private String Array2CSVLine(String[] array)
        {
            string s = "";
            string comma = "";
            foreach (string t in array)
            {
                // For ["V","I"] this builds "V","I", with each item in double quotes.
                s = s + comma + "\"" + t + "\"";
                comma = ",";
            }
            return s;
        }
    }
}

/*
 * Holds up to 4096 bytes received from an instrument in a fixed 4097-byte array, keeping one spare
 * slot so a zero terminator can always follow the data. Callers fill the array, then set bufSize;
 * the contents can then be read as one UTF-8 string, as lines split on line feeds, or as
 * comma-separated hex bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrinoVia
{
    public class Buffer
    {
        private Byte[] _buffer;
        private int _bufSize;

        public int Length
        {
            // Reports the usable capacity, 4096, leaving the last slot for the terminator.
            get { return _buffer.Length - 1; }
        }

        public int bufSize
        {
            get { return _bufSize; }
            set
            {
                _bufSize = value;
                // value must lie between 0 and 4096, or indexing the array throws.
                _buffer[_bufSize] = 0; // terminator for a string-based buffer

            }
        }

        public Byte[] buffer
        {
            get { return _buffer; }
        }

        public Buffer()
        {
            Clear();
        }

        public void Clear()
        {
            _buffer = new Byte[4097];
            _bufSize = 0;
        }

        override public string ToString()
        {
            return Encoding.UTF8.GetString(_buffer, 0,_bufSize);
        }

        public string[] ToLines()
        {
            List<string> lines = new List<string>();
            string line = "";
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[2];

            for (int i = 0; i < _bufSize; i++)
            {
                switch (_buffer[i])
                {
                    case 0:
                        break;

                    case 13:
                        break;

                    case 10:
                        lines.Add(line);
                        line = "";
                        break;

                    default:
                        line += new string(chars, 0, decoder.GetChars(_buffer, i, 1, chars, 0));
                        // A final line without a line feed is kept only when the last byte is an
                        // ordinary character, not 0 or 13.
                        if (i == (_bufSize - 1))
                        {
                            lines.Add(line);
                        }
                        break;
                }
            }

            return lines.ToArray();
        }

        public string ToRawRecordString()
        {
            string s = "";
            for (int i = 0; i < _bufSize; i++)
            {
                if (i > 0) s += ",";
                // For bytes 0x41 and 0x0D this gives "41,0D".
                s += String.Format("{0:X2}", _buffer[i]);
            }
            return s;
        }

    }
}

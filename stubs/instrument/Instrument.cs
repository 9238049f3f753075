/*
 * Stand-in for the instrument at the other end of the serial link: a plain program, not the
 * instrument, that answers the drivers' one-letter commands on its standard input and output, so
 * that socat can put it behind a pseudo-terminal named like a COM port.
 *
 *   mono Instrument.exe mk1|mk2|mit330 <data file>
 *
 * The data file holds what the instrument has stored: its header lines, a blank line, then its
 * results as the instrument holds them (mk1: a line of comma-separated hex bytes a record; mk2:
 * 24 hex bytes a record; mit330: "Name: value" lines, a blank line after each record). The
 * stand-in sends them as they are and decodes none of them.
 * i: the header. s: the first record (mit330: all of them). n: the next record, and after the
 * last, once, the end of the transfer. Anything else, such as the x sent when the port closes, is
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BrinoVia.Stubs
{
    static class Instrument
    {
        static Stream output;

        static int Main(string[] args)
        {
            if (args.Length != 2 || !new[] { "mk1", "mk2", "mit330" }.Contains(args[0]))
            {
                Console.Error.WriteLine("usage: Instrument.exe mk1|mk2|mit330 <data file>");
                return 2;
            }
            string mode = args[0];
            List<string> lines = File.ReadAllLines(args[1]).ToList();
            int blank = lines.FindIndex(l => l.Trim().Length == 0);
            List<string> header = lines.Take(blank < 0 ? lines.Count : blank).ToList();
            List<string> results = blank < 0 ? new List<string>() : lines.Skip(blank + 1).ToList();
            List<string> records = results.Where(l => l.Trim().Length > 0).ToList();

            Stream input = Console.OpenStandardInput();
            output = Console.OpenStandardOutput();
            int next = 0;
            int command;
            while ((command = input.ReadByte()) >= 0)
            {
                if (command == 'i')
                {
                    if (mode == "mit330") SendLine("i");
                    header.ForEach(SendLine);
                }
                else if (command == 's' && mode == "mit330")
                {
                    SendLine("s");
                    results.ForEach(SendLine);
                    SendLine("All results downloaded");
                }
                else if (command == 's' || (command == 'n' && next <= records.Count))
                {
                    if (command == 's') next = 0;
                    if (next < records.Count && mode == "mk1") SendLine(records[next]);
                    else if (next < records.Count) Send(Block(records[next]));
                    else if (mode == "mk1") SendLine("All results downloaded");
                    else Send(new byte[2]);
                    next++;
                }
            }
            return 0;
        }

        /// <summary>
        /// A stored MK2 record as it is sent: its 24 bytes and a checksum byte that makes the 25 sum to 0
        /// </summary>
        static byte[] Block(string record)
        {
            byte[] block = record.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => byte.Parse(b, NumberStyles.HexNumber)).Concat(new byte[1]).ToArray();
            block[block.Length - 1] = (byte)(256 - block.Sum(b => b) % 256);
            return block;
        }

        static void SendLine(string line)
        {
            Send(Encoding.UTF8.GetBytes(line + "\r\n"));
        }

        static void Send(byte[] bytes)
        {
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }
    }
}

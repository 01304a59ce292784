// The bench file that the instrument stand-ins read (a stand-in of this project's own, not of a
// maker's library). Each row is Name,Value,Latch,Gain: a latch's starting value, an ABUS node's
// reading (Value + Gain x the latch's current value, summed over the node's rows), or a setting
// such as a serial number, a port offset or an analyzer level.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Stubs.Instruments
{
    public class Bench
    {
        public class Row
        {
            public string Name;
            public string Value;
            public string Latch;
            public double Gain;
        }

        private readonly List<Row> rows = new List<Row>();

        /// <summary>
        /// bench.csv beside the stand-ins' assembly.
        /// </summary>
        public static string DefaultPath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(Bench).Assembly.Location), "bench.csv"); }
        }

        public Bench(string path)
        {
            string[] lines = File.ReadAllLines(path);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split(',');
                if (cells[0].Trim().Length == 0)
                    continue;
                Row row = new Row();
                row.Name = cells[0].Trim();
                row.Value = cells.Length > 1 ? cells[1].Trim() : "";
                row.Latch = cells.Length > 2 ? cells[2].Trim() : "";
                row.Gain = cells.Length > 3 && cells[3].Trim().Length > 0 ? double.Parse(cells[3], CultureInfo.InvariantCulture) : 0;
                rows.Add(row);
            }
        }

        public List<Row> Rows(string name)
        {
            return rows.FindAll(delegate (Row row) { return row.Name == name; });
        }

        public bool TryGetValue(string name, out string value)
        {
            Row row = rows.Find(delegate (Row r) { return r.Name == name; });
            value = row == null ? null : row.Value;
            return row != null;
        }

        public string Value(string name)
        {
            string value;
            if (!TryGetValue(name, out value))
                throw new InvalidOperationException("The bench has no row " + name);
            return value;
        }

        public double Number(string name)
        {
            return double.Parse(Value(name), CultureInfo.InvariantCulture);
        }
    }
}

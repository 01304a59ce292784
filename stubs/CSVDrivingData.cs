// Stand-in for the maker's Agilent.SAFaultDetectives.TestLib driving-data reader. A driving file is a
// CSV table: the first row names the columns, the first column is the row's key. A cell read as a
// list holds its values separated by ';'.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Agilent.SAFaultDetectives.TestLib
{
    public class CSVDrivingData
    {
        private readonly List<string> columns = new List<string>();
        private readonly ArrayList keys = new ArrayList();
        private readonly Dictionary<string, string[]> rows = new Dictionary<string, string[]>();
        private readonly string path;

        public CSVDrivingData(string path)
        {
            this.path = path;
            string[] lines = File.ReadAllLines(path);
            columns.AddRange(Split(lines[0]));
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0)
                    continue;
                string[] cells = Split(lines[i]);
                keys.Add(cells[0]);
                rows[cells[0]] = cells;
            }
        }

        /// <summary>
        /// The keys of the rows, in file order.
        /// </summary>
        public ArrayList GetKeyDataList()
        {
            return new ArrayList(keys);
        }

        public void GetData(string key, string column, out string value)
        {
            value = Cell(key, column);
        }

        public void GetData(string key, string column, out double value)
        {
            value = Parse(key, column, NumberStyles.Float, double.Parse);
        }

        public void GetData(string key, string column, out int value)
        {
            value = Parse(key, column, NumberStyles.Integer, int.Parse);
        }

        public void GetData(string key, string column, out ArrayList value)
        {
            value = new ArrayList();
            foreach (string item in Cell(key, column).Split(';'))
                value.Add(item.Trim());
        }

        private T Parse<T>(string key, string column, NumberStyles style, Func<string, NumberStyles, IFormatProvider, T> parse)
        {
            string cell = Cell(key, column);
            try
            {
                return parse(cell, style, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                throw new FormatException("'" + column + "' of '" + key + "' in " + Path.GetFileName(path) + " is not a number: \"" + cell + "\"");
            }
        }

        private string Cell(string key, string column)
        {
            string[] cells;
            if (!rows.TryGetValue(key, out cells))
                throw new ArgumentException("No row '" + key + "' in " + Path.GetFileName(path));
            int index = columns.IndexOf(column);
            if (index < 0)
                throw new ArgumentException("No column '" + column + "' in " + Path.GetFileName(path));
            return index < cells.Length ? cells[index] : "";
        }

        private static string[] Split(string line)
        {
            string[] cells = line.Split(',');
            for (int i = 0; i < cells.Length; i++)
                cells[i] = cells[i].Trim();
            return cells;
        }
    }
}

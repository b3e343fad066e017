// Stand-in for the ExcelDataReader.DataSet package (not served): AsDataSet and its configuration
// classes, only the members SoltaVo.Standard calls. Reads every sheet of an IExcelDataReader
// (ExcelDataReader package) into a DataTable of object columns named after the sheet.
using System;
using System.Collections.Generic;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// True: the first row gives the column names and is not a data row.
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }

    public class ExcelDataSetConfiguration
    {
        /// <summary>
        /// Called once per sheet, with the reader positioned on that sheet.
        /// </summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
        {
            DataSet result = new DataSet();
            reader.Reset();
            do
            {
                ExcelDataTableConfiguration tableConfiguration = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                result.Tables.Add(ReadSheet(reader, tableConfiguration, result.Tables.Count));
            }
            while (reader.NextResult());
            return result;
        }

        private static DataTable ReadSheet(IExcelDataReader reader, ExcelDataTableConfiguration configuration, int index)
        {
            string name = string.IsNullOrEmpty(reader.Name) ? "Table" + (index + 1) : reader.Name;
            DataTable table = new DataTable(name);
            bool headerPending = configuration.UseHeaderRow;

            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                for (int i = 0; i < values.Length; i++)
                    values[i] = reader.GetValue(i);

                if (headerPending)
                {
                    headerPending = false;
                    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < values.Length; i++)
                    {
                        string columnName = Convert.ToString(values[i]);
                        if (string.IsNullOrEmpty(columnName))
                            columnName = "Column" + i;
                        string unique = columnName;
                        for (int n = 1; !names.Add(unique); n++)
                            unique = columnName + "_" + n;
                        table.Columns.Add(unique, typeof(object));
                    }
                    continue;
                }

                while (table.Columns.Count < values.Length)
                {
                    string extra = "Column" + table.Columns.Count;
                    while (table.Columns.Contains(extra))
                        extra += "_";
                    table.Columns.Add(extra, typeof(object));
                }

                DataRow row = table.NewRow();
                for (int i = 0; i < values.Length; i++)
                    row[i] = values[i] ?? DBNull.Value;
                table.Rows.Add(row);
            }
            return table;
        }
    }
}

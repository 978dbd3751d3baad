// Stand-in for the NuGet package ExcelDataReader.DataSet, which is not served here. It holds only
// the one member that this program calls, IExcelDataReader.AsDataSet(), and does that work for
// real on top of the ExcelDataReader package.
using System;
using System.Data;

namespace ExcelDataReader
{
    /// <summary>
    /// Reads a whole workbook into a DataSet.
    /// </summary>
    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// Returns one DataTable per sheet, named after the sheet, with one DataRow per row read
        /// and every field's value (DBNull for an empty field).
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader reader)
        {
            var result = new DataSet();
            reader.Reset();
            do
            {
                var table = new DataTable(reader.Name);
                while (reader.Read())
                {
                    while (table.Columns.Count < reader.FieldCount)
                    {
                        table.Columns.Add(null, typeof(object));
                    }
                    var row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[i] = reader.GetValue(i) ?? DBNull.Value;
                    }
                    table.Rows.Add(row);
                }
                result.Tables.Add(table);
            }
            while (reader.NextResult());
            return result;
        }
    }
}

using System;
using System.Data;
using System.Xml;

namespace ReportOnConfigVars
{
    /// <summary>
    /// Writes a DataSet as an XML spreadsheet (SpreadsheetML) workbook.
    /// </summary>
    public static class XMLSpreadsheetDatasetTools
    {
        private const String ss = "urn:schemas-microsoft-com:office:spreadsheet";

        /// <summary>
        /// One worksheet per table, named after it: a header row of the column names in column
        /// order, then a row per data row with a cell per column. An unset value is an empty cell.
        /// </summary>
        public static void WriteDatasetToXMLSpreadsheet(DataSet ds, String sFileName)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter w = XmlWriter.Create(sFileName, settings))
            {
                w.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
                w.WriteStartElement("Workbook", ss);
                w.WriteAttributeString("xmlns", "ss", null, ss);
                foreach (DataTable table in ds.Tables)
                {
                    w.WriteStartElement("Worksheet", ss);
                    w.WriteAttributeString("Name", ss, table.TableName);
                    w.WriteStartElement("Table", ss);

                    w.WriteStartElement("Row", ss);
                    foreach (DataColumn col in table.Columns)
                        WriteCell(w, col.ColumnName);
                    w.WriteEndElement();

                    foreach (DataRow row in table.Rows)
                    {
                        w.WriteStartElement("Row", ss);
                        foreach (DataColumn col in table.Columns)
                            WriteCell(w, row[col]);
                        w.WriteEndElement();
                    }

                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        private static void WriteCell(XmlWriter w, object value)
        {
            w.WriteStartElement("Cell", ss);
            if (value != DBNull.Value)
            {
                w.WriteStartElement("Data", ss);
                w.WriteAttributeString("Type", ss, value is bool ? "Boolean" : "String");
                w.WriteString(value is bool ? ((bool)value ? "1" : "0") : value.ToString());
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
    }
}

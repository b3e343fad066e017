/*
 * Turns the cached sheet into CSV text or an XmlDocument and writes either one, or the DataTable's
 * own XML serialization, to a file. Each method first loads the table through ConvertToDataTable
 * while resultDataTable is still null, so the sheet is read from disk once per successful load.
 * The CSV layout comes from MyUtility.CreateCsvStringFromDataTable, driven by the Csv fields. The
 * write methods report failure by returning false and storing the exception in InnerException and
 * InnerExceptionMessage.
 */
using ExcelDataReader;
using SyviRo.Utils;
using System.Data;
using System.Text.RegularExpressions;
using System.Xml;

namespace SoltaVo.Standard;

public partial class ExcelTransformation
{
    public string ConvertToCsv()
    {
        if (resultDataTable == null)
            ConvertToDataTable();

        if (resultDataTable != null)
            return MyUtility.CreateCsvStringFromDataTable(resultDataTable, FirstRowIsHeader, CsvColumnsSeparator, CsvStringQuotation, CsvSpecifiedColumns, CsvSpecifiedColumnsHeaders, CsvSpecifiedDecimalColumns);

        // A failed load gives an empty string rather than an error; the reason, if one was caught,
        // is in InnerExceptionMessage.
        return string.Empty;
    }

    // Write Csv to file
    public bool WriteCsv(string fileName)
    {
        try
        {
            // A failed read writes no file and returns false.
            if (resultDataTable == null && !ConvertToDataTable()) return false;
            File.WriteAllText(fileName, ConvertToCsv());
        }
        catch (Exception e)
        {
            InnerException = e.ToString();
            InnerExceptionMessage = e.Message;
            return false;
        }

        return true;
    }

    // Convert excel to xml
    public XmlDocument ConvertToXml()
    {
        XmlDocument Result = new XmlDocument();

        if (resultDataTable == null)
            ConvertToDataTable();

        // A sheet with no data rows leaves Result without a root element, so its OuterXml is an
        // empty string.
        if (resultDataTable != null && resultDataTable.Rows.Count > 0)
        {
            // Put header row to list
            Result.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"no\"?><root></root>");

            // These names come from the sheet's first row when FirstRowIsHeader is set; otherwise
            // the reader supplies them.
            string[] headerRow = [.. from DataColumn column in resultDataTable.Columns
                                    select column.ColumnName];

            // Create new headers
            string[] headerRowNew = (string[])headerRow.Clone();

            // The header row is already the table's column names, so it counts as read.
            int actualRow = FirstRowIsHeader ? 1 : 0;
            foreach (DataRow excelRow in resultDataTable.Rows)
            {
                actualRow++;

                int Column = 0;
                XmlNode element;
                if (actualRow == 1 && FirstRowIsHeader)
                {
                    // save header row
                    foreach (string headerName in headerRow)
                    {
                        headerRowNew[Column] = excelRow[headerName].ToString();

                        Column++;
                    }
                }
                else
                {
                    // Normal row - write to xml as element
                    element = Result.CreateNode("element", "row", "");
                    XmlAttribute idAtribute = Result.CreateAttribute("id");
                    // With a header row, the first data row has actualRow 2 and gets id 1; without
                    // one it has actualRow 1 and gets id 0.
                    idAtribute.Value = (actualRow - 1).ToString();
                    element.Attributes!.Append(idAtribute);

                    Column = 0;
                    foreach (string headerName in headerRow)
                    {
                        string headerNameNew = headerRowNew[Column];

                        // Process missing or empty header names
                        if (string.IsNullOrEmpty(headerNameNew))
                        {
                            // Try use name from row
                            headerNameNew = headerName;
                        }

                        if (string.IsNullOrEmpty(headerNameNew))
                        {
                            // Try incremental name
                            headerNameNew = "column_" + (Column + 1);
                        }

                        if (XmlElementsToLower)
                        {
                            headerNameNew = headerNameNew.ToLower();
                        }

                        if (XmlElementsWithoutDiacritics)
                        {
                            headerNameNew = headerNameNew.RemoveDiacritics();
                        }

                        // Only ASCII letters, digits and underscores survive, so a name made only
                        // of other characters becomes empty here and takes the incremental name.
                        // Distinct headers can also collapse to the same element name.
                        headerNameNew = Regex.Replace(headerNameNew.Replace("<", "_").Replace(">", "_").Replace(" ", "_"), "[^A-Za-z0-9 _]", "");
                        // With both flags off, a header "Price (EUR)" comes out of the replacement
                        // above as "Price_EUR".
                        if (string.IsNullOrEmpty(headerNameNew))
                        {
                            headerNameNew = "column_" + (Column + 1);
                        }

                        // XML element names cannot start with a digit, so a name such as "1st"
                        // becomes "col_1st"; the test relies on IsNumeric from SyviRo.Utils.
                        if (headerNameNew.Substring(0, 1).IsNumeric())
                        {
                            headerNameNew = "col_" + headerNameNew;
                        }

                        XmlNode item = Result.CreateNode(XmlNodeType.Element, headerNameNew, string.Empty);
                        // The value is looked up by the original column name, so the renaming only
                        // changes the element name.
                        item.InnerText = excelRow[headerName].ToString();
                        element.AppendChild(item);

                        Column++;
                    }

                    Result.DocumentElement!.AppendChild(element);
                }
            }
        }

        return Result;
    }

    // Write Xml to file
    public bool WriteXml(string fileName)
    {
        try
        {
            // Checking the load here means a failed read returns false instead of writing an empty
            // file.
            if (resultDataTable == null && !ConvertToDataTable()) return false;
            File.WriteAllText(fileName, ConvertToXml().OuterXml);
        }
        catch (Exception e)
        {
            InnerException = e.ToString();
            InnerExceptionMessage = e.Message;
            return false;
        }

        return true;
    }

    // Write original DataTable to Xml file, optionally passed through an XmlDocument
    public bool WriteOriginalDataTabelToXml(string fileName, bool withoutXmlDocumentTransform)
    {
        // The load result is ignored. If loading fails, the null table below throws inside the
        // try, and the method returns false.
        if (resultDataTable == null)
            ConvertToDataTable();

        try
        {
            if (withoutXmlDocumentTransform)
            {
                using (StringWriter writer = new StringWriter())
                {
                    // This branch writes the DataTable's own XML text unchanged.
                    resultDataTable!.WriteXml(writer);

                    File.WriteAllText(fileName, writer.ToString());
                }
            }
            else
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    resultDataTable!.WriteXml(stream);
                    // Rewinds the stream so that XmlDocument.Load reads what WriteXml has just
                    // written.
                    stream.Position = 0;

                    XmlDocument doc = new XmlDocument();
                    doc.Load(stream);

                    // XmlDocument drops insignificant whitespace by default, so indentation from
                    // WriteXml is not carried into this file.
                    File.WriteAllText(fileName, doc.OuterXml);
                }
            }
        }
        catch (Exception e)
        {
            InnerException = e.ToString();
            InnerExceptionMessage = e.Message;
            return false;
        }

        return true;
    }
}

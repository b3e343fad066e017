/*
 * Loads one sheet of a spreadsheet file into a DataTable with ExcelDataReader and keeps it in
 * resultDataTable, which the conversion methods in the other half of the class read. Settings are
 * public fields, filled by a constructor or set directly, and must be in place before
 * ConvertToDataTable runs. Failures do not throw; their text is left in InnerException and
 * InnerExceptionMessage.
 */
using ExcelDataReader;
using System.Data;
using System.Text;
using System.Xml;

namespace SoltaVo.Standard;

public partial class ExcelTransformation
{
    public string Path = string.Empty;

    /// <summary>
    /// Zero-based index into the workbook's sheets; an index past the last sheet makes
    /// ConvertToDataTable return false.
    /// </summary>
    public int ListNumber;
    public bool FirstRowIsHeader = true;

    public bool CsvStringQuotation = true;
    public string CsvColumnsSeparator = ";";
    public string CsvSpecifiedColumns = string.Empty;
    public string CsvSpecifiedColumnsHeaders = string.Empty;
    public string CsvSpecifiedDecimalColumns = string.Empty;

    public bool XmlElementsToLower = true;
    public bool XmlElementsWithoutDiacritics = true;
    /// <summary>
    /// Cached result shared by every conversion. Once it is set it is reused, so changing Path or
    /// ListNumber afterwards does not reload it.
    /// </summary>
    public DataTable resultDataTable;
    /// <summary>
    /// These two fields hold the last caught exception, and a later successful call does not clear
    /// them.
    /// </summary>
    public string InnerException = string.Empty;
    public string InnerExceptionMessage = string.Empty;

    public ExcelTransformation()
    {
    }

    // Standard transformation
    public ExcelTransformation(string path, int listNumber, bool firstRowIsHeader, bool elementsToLower, bool elementsWithoutDiacritics)
    {
        Path = path;
        ListNumber = listNumber;
        FirstRowIsHeader = firstRowIsHeader;
        XmlElementsToLower = elementsToLower;
        XmlElementsWithoutDiacritics = elementsWithoutDiacritics;
    }

    // Without some Xml specification
    public ExcelTransformation(string path, int listNumber, bool firstRowIsHeader)
    {
        Path = path;
        ListNumber = listNumber;
        FirstRowIsHeader = firstRowIsHeader;
    }


    // Conversion to under-layered DataTable
    public bool ConvertToDataTable()
    {
        try
        {
            // Registers the code-page encodings that ExcelDataReader needs to read legacy binary
            // workbooks on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            using (FileStream stream = File.Open(Path, FileMode.Open, FileAccess.Read))
            {
                using (var reader = ExcelReaderFactory.CreateReader(stream))
                {
                    ExcelDataSetConfiguration conf = new ExcelDataSetConfiguration
                    {
                        ConfigureDataTable = _ => new ExcelDataTableConfiguration
                        {
                            UseHeaderRow = FirstRowIsHeader
                        }
                    };

                    var result = reader.AsDataSet(conf);
                    if (result != null)
                    {
                        // With two sheets, ListNumber 2 fails this test, and the method returns
                        // false with no error text set.
                        if (result.Tables.Count > ListNumber)
                        {
                            resultDataTable = result.Tables[ListNumber];
                            return true;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            InnerException = e.ToString();
            InnerExceptionMessage = e.Message;
        }

        return false;
    }
}

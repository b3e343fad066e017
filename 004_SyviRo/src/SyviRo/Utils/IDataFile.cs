/*
 * Contracts for exporting data files. A factory creates a disposable writer over a stream,
 * optionally with an encoding, and creates a field writer for each value kind (text, numeric,
 * date, boolean, generic). The writer then writes a whole DataFileExport.
 */
using System;
using System.Text;
using SyviRo.Utils.DataFile;

namespace SyviRo.Utils
{
    public interface IDataFileWriter : IDisposable
    {
        void Write(DataFileExport dataFileExport);
        void Write(DataFileExport dataFileExport, Encoding encoding);
    }

    public interface IDataFileExportFormatFactory
    {
        IDataFileWriter CreateWriter(System.IO.Stream stream);
        IDataFileWriter CreateWriter(System.IO.Stream stream, Encoding encoding);

        IFieldWriter CreateTextFieldWriter(IField field);
        IFieldWriter CreateNumericFieldWriter(IField field);
        IFieldWriter CreateDateFieldWriter(IField field);
        IFieldWriter CreateBooleanFieldWriter(IField field);
        IFieldWriter CreateGenericFieldWriter(IField field);
    }
}

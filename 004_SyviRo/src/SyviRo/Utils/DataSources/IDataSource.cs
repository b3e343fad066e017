/*
 * Exposes a row count and looks up a value by row index and name.
 */
namespace SyviRo.Utils.DataSources;

public interface IDataSource
{
	int    RowCount { get; }
	object GetData(int rowIndex, string name);
}

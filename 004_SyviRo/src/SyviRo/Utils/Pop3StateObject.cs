/*
 * Bundles a socket, a byte buffer and accumulated text into one object.
 */
using System.Net.Sockets;

namespace SyviRo.Utils;

public class Pop3StateObject
{
    #region Fields

    private string? _data;

    #endregion end Fields

    #region Properties
    public byte[]? Buffer { get; set; }

    public string Data
    {
        get
        {
            // Data never returns null; a null set becomes an empty string on the next get.
            if (_data is null) { _data = string.Empty; }
            return _data;
        }
        set
        {
            _data = value;
        }
    }

    public Socket? WorkSocket { get; set; }

    #endregion end Properties
}

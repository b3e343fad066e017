/*
 * Ordered list of components that a Pop3Message exposes through its Components property.
 */
using System.Collections.ObjectModel;

namespace SyviRo.Utils;

[System.Serializable()]
public class Pop3ComponentCollection : Collection<Pop3Component>
{
    #region Constructors

    public Pop3ComponentCollection()
        : base()
    {
    }

    #endregion end Constructors
}

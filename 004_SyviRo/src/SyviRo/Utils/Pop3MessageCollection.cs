/*
 * Ordered, index-addressable list of Pop3Message objects with standard Collection behavior.
 */
using System.Collections.ObjectModel;

namespace SyviRo.Utils;

[System.Serializable()]
public class Pop3MessageCollection : Collection<Pop3Message>
{
    public Pop3MessageCollection()
        : base()
    {
    }
}

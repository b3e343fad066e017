/*
 * Declares two delegate types: a click handler that receives NodeClickedEventArgs, and an obsolete
 * converter that maps one object to another.
 */
using System;
#pragma warning disable CS1591,CS0108,CS0114,CS0162,CS0219,CS0414

namespace SyviRo.Utils
{
    public delegate void ClickEventHandler(object sender, NodeClickedEventArgs e);

    [Obsolete]
    public delegate object ConvertObjectITaltatiaConvertible(object val);
}

#pragma warning restore CS1591,CS0108,CS0114,CS0162,CS0219,CS0414

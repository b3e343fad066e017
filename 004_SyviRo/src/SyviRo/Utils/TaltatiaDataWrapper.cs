/*
 * Wraps one value of any type in a public field and prints it with the name of its type.
 */
using System;

namespace SyviRo.Utils;

#pragma warning disable KSKOBS // Unused Type
[Obsolete()]
public class TaltatiaDataWrapper<T>
{
    public T Data = default(T);

    public TaltatiaDataWrapper() { }

    public TaltatiaDataWrapper(T data)
    {
        this.Data = data;
    }

    public override string ToString()
    {
        // Null Data prints as empty text after the equals sign.
        return "TaltatiaDataWrapper<" + (typeof(T).Name) + "> = " + Data;
    }
}
#pragma warning restore KSKOBS // Unused Type

/*
 * Walks the entries of a Hashtable and returns each one as a boxed KeyValuePair of its key and
 * value, read from the Hashtable's dictionary enumerator.
 */
using System.Collections;

namespace SyviRo.Utils;

internal class EXIFextractorEnumerator : IEnumerator
{
    private readonly System.Collections.Hashtable exifTable;
    private System.Collections.IDictionaryEnumerator? index;

    internal EXIFextractorEnumerator(System.Collections.Hashtable exif)
    {
        exifTable = exif;
        this.Reset();
        this.index = exif.GetEnumerator () ;
    }

    public void Reset()
    {
        // After Reset the enumerator is null, so MoveNext keeps returning false.
        this.index = null;
    }

    public object Current => new System.Collections.Generic.KeyValuePair<object, object?>(this.index!.Key, this.index.Value);

    public bool MoveNext()
    {
        if (index != null && this.index.MoveNext ())
            return true ;
        return false ;
    }
}

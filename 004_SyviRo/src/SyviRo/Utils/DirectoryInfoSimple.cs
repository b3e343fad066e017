/*
 * Captures a directory's name, parent path, attributes and timestamps in a plain serializable
 * object, and converts it to and from one '|'-separated string. GetDirectories(path, pattern,
 * recurse) reads the file system through System.IO.DirectoryInfo. GetDirectories(strings) rebuilds
 * objects from strings made by SerializeToString. SerializedArrayFields, SerializeToStringArray
 * and DeserializeFromStringArray share the same six positions, so a change to one of them needs
 * the same change in all three.
 */
using System.IO;
using System.Linq;

namespace SyviRo.Utils;

[System.Serializable]
public class DirectoryInfoSimple
{
    public string Name = null!;
    public string Directory = null!;
    public string? Attributes = null;
    public System.DateTime CreationTime = System.DateTime.MinValue;
    public System.DateTime LastAccessTime = System.DateTime.MinValue;
    public System.DateTime LastWriteTime = System.DateTime.MinValue;

    /// <summary>
    /// Names the six serialized positions in order, index 0 Name through index 5 LastWriteTime.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1861:Konstante Arrays als Argumente vermeiden", Justification = "append only, IReadOnlyList/Collection not good for Xml")]
    [TaltatiaStaticConstantOK]
    public static readonly System.Collections.Generic.IReadOnlyList<string> SerializedArrayFields =
        ["Name", "Directory", "Attributes", "CreationTime", "LastAccessTime", "LastWriteTime"];

    public static DirectoryInfoSimple[] GetDirectories(string path, string pattern, bool recurse)
    {
        System.IO.DirectoryInfo di = new(path);
        // With recurse true, matching subdirectories at any depth are returned; otherwise only
        // direct children are returned.
        DirectoryInfo[] dirInfos = di.GetDirectories(pattern, recurse ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly);

        return dirInfos.Select(sdi => new DirectoryInfoSimple(sdi)).ToArray();
    }

    public static DirectoryInfoSimple[] GetDirectories(System.Collections.Generic.IEnumerable<string> stringArray)
    {
        return stringArray.Select(s => DeserializeFromString(s)).ToArray();
    }

    public DirectoryInfoSimple()
    {
    }

    public DirectoryInfoSimple(DirectoryInfo directoryInfo)
    {
        this.Name = directoryInfo.Name;
        // A root directory has no parent, so Directory becomes the empty string instead of null.
        this.Directory = directoryInfo.Parent?.FullName ?? "";
        // DeserializeFromString splits on '|', so a '|' left in the attribute text would shift
        // every later field by one position.
        this.Attributes = directoryInfo.Attributes.ToString ().Replace ('|', '+') ; // replace for serialize
        this.CreationTime = directoryInfo.CreationTime;
        this.LastAccessTime = directoryInfo.LastAccessTime;
        this.LastWriteTime = directoryInfo.LastWriteTime;
    }

    public string [] SerializeToStringArray()
    {
        return [this.Name!, this.Directory, this.Attributes!, this.CreationTime.ToStringSql ().Replace ("'", ""), this.LastAccessTime.ToStringSql ().Replace ("'", ""), this.LastWriteTime.ToStringSql ().Replace ("'", "")];
    }

    public string SerializeToString()
    {
        return (this.SerializeToStringArray ().ToString ("|", "<null>")) ;
    }

    public static System.Collections.Generic.List<string> SerializeDirectorysToStringList(DirectoryInfoSimple[] directorys)
    {
        return directorys.Select(d => d.SerializeToString()).ToList();
    }

    /// <summary>
    /// Needs at least six elements in serialized order. A shorter array throws
    /// IndexOutOfRangeException, and extra elements are ignored.
    /// </summary>
    public static DirectoryInfoSimple DeserializeFromStringArray(string[] stringArray)
    {
        return new DirectoryInfoSimple
        {
            Name = stringArray [0],
            Directory = stringArray [1],
            Attributes = stringArray [2],
            CreationTime = stringArray [3].ToDateTime (),
            LastAccessTime = stringArray [4].ToDateTime (),
            LastWriteTime = stringArray [5].ToDateTime ()
        } ;
    }

    public static DirectoryInfoSimple DeserializeFromString(string str)
    {
        // The '<null>' token that SerializeToString writes for null fields is turned back into
        // null before the positional mapping.
        return DeserializeFromStringArray (str.Split ('|').Select (s => s.Equals ("<null>", System.StringComparison.Ordinal) ? null : s).ToArray ()!) ;
    }

    public override string ToString()
    {
        return "Dir: " + this.Directory + " Name: " + this.Name;
    }
}

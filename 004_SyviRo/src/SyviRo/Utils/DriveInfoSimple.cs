/*
 * Records each drive's sizes, type, format, label and readiness in a plain serializable object,
 * and converts it to and from a '|'-separated string. GetDrives() queries System.IO.DriveInfo, and
 * GetDrives(strings) rebuilds objects from strings made by SerializeToString.
 * SerializedArrayFields, SerializeToStringArray and DeserializeFromStringArray must keep their
 * eight positions in the same order.
 */
using System.IO;
using System.Linq;

namespace SyviRo.Utils;

[System.Serializable]
public class DriveInfoSimple
{
    public long Available = 0L;
    public long Free = 0L;
    public long Total = 0L;

    public string? DriveType = null;
    public string? Format = null;
    public string? Name = null;
    public string? Label = null;

    public bool IsReady = false;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1861:Konstante Arrays als Argumente vermeiden", Justification = "append only")]
    [TaltatiaStaticConstantOK]
    public static readonly System.Collections.Generic.IReadOnlyList<string> SerializedArrayFields =
        ["Name", "Label", "DriveType", "Format", "Total", "Free", "Available", "IsReady"];

    public static DriveInfoSimple[] GetDrives()
    {
        System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();

        return drives.Select(di => new DriveInfoSimple(di)).ToArray();
    }

    public static DriveInfoSimple[] GetDrives(System.Collections.Generic.IEnumerable<string> stringArray)
    {
        return stringArray.Select(s => DeserializeFromString(s)).ToArray();
    }

    public DriveInfoSimple()
    {
    }

    public DriveInfoSimple(DriveInfo driveInfo)
    {
        this.IsReady = driveInfo.IsReady;
        this.DriveType = driveInfo.DriveType.ToString();
        this.Name = driveInfo.Name;

        // Size, format and label are read only from ready drives, because DriveInfo throws
        // IOException for them when a drive is not ready, such as an empty optical drive.
        if (IsReady)
        {
            this.Available = driveInfo.AvailableFreeSpace;
            this.Free = driveInfo.TotalFreeSpace;
            this.Total = driveInfo.TotalSize;
            this.Format = driveInfo.DriveFormat;
            this.Label = driveInfo.VolumeLabel;
        }
        else
        {
            // A drive that is not ready gets -1 for all three sizes and '-' for format and label,
            // so callers can tell it apart from a ready drive with zero free bytes.
            this.Available = -1L;
            this.Free = -1L;
            this.Total = -1L;
            this.Format = "-";
            this.Label = "-";
        }
    }

    public string [] SerializeToStringArray()
    {
        // Numbers and the flag are stored as their ToString text, for example 1024 and True, which
        // long.Parse and bool.Parse read back during deserialization.
        return [this.Name!, this.Label!, this.DriveType!, this.Format!, this.Total.ToString (), this.Free.ToString (), this.Available.ToString (), this.IsReady.ToString ()];
    }

    public string SerializeToString()
    {
        return (this.SerializeToStringArray ().ToString ("|", "<null>")) ;
    }

    public static System.Collections.Generic.List<string> SerializeDrivesToStringList(DriveInfoSimple[] drives)
    {
        return drives.Select(d => d.SerializeToString()).ToList();
    }

    /// <summary>
    /// A non-numeric size or an array with fewer than eight elements throws. A '&lt;null&gt;' in a
    /// numeric position reaches long.Parse as null and throws ArgumentNullException.
    /// </summary>
    public static DriveInfoSimple DeserializeFromStringArray(string[] stringArray)
    {
        return new DriveInfoSimple
        {
            Name = stringArray [0],
            Label = stringArray [1],
            DriveType = stringArray [2],
            Format = stringArray [3],
            Total = long.Parse (stringArray [4]),
            Free = long.Parse (stringArray [5]),
            Available = long.Parse (stringArray [6]),
            IsReady = bool.Parse (stringArray [7])
        } ;
    }

    public static DriveInfoSimple DeserializeFromString(string str)
    {
        return DeserializeFromStringArray (str.Split ('|').Select (s => s.Equals ("<null>", System.StringComparison.Ordinal) ? null : s).ToArray ()!) ;
    }
}

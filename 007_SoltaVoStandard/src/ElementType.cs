namespace SoltaVo.Standard;
/// <summary>
/// sample from XmlNodeReader.NodeType
/// </summary>
public enum ElementType
{
    /// <summary>
    /// Explicit values keep casts from stored integers stable if members are reordered.
    /// </summary>
    Start = 10,
    End = 20,
    Both = 22,
    UnendedStart = 30,
    Error = 99
}

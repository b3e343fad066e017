using System.Text;

namespace SyviRo.Utils;

/// <summary>
/// Supplies the central European code pages 1250 and 852 (by number or name) when the platform
/// lists none; hands on to the code page provider of .NET.
/// </summary>
public sealed class TaltatiaEncodingProvider : EncodingProvider
{
    [TaltatiaStaticConstantOK] public static readonly TaltatiaEncodingProvider Instance = new TaltatiaEncodingProvider();

    private TaltatiaEncodingProvider() { }

    public override Encoding GetEncoding(int codepage) => codepage is 1250 or 852 ? CodePagesEncodingProvider.Instance.GetEncoding(codepage) : null;

    public override Encoding GetEncoding(string name) => name?.ToLowerInvariant() switch
    {
        "windows-1250" or "cp1250" => CodePagesEncodingProvider.Instance.GetEncoding(1250),
        "ibm852" or "cp852" => CodePagesEncodingProvider.Instance.GetEncoding(852),
        _ => null,
    };
}

/// <summary>
/// Supplies code page 0, the system ANSI code page, when the platform lists none: the code page
/// of the library's Czech texts, 1250.
/// </summary>
public sealed class TaltatiaEncodingProviderNext : EncodingProvider
{
    [TaltatiaStaticConstantOK] public static readonly TaltatiaEncodingProviderNext Instance = new TaltatiaEncodingProviderNext();

    private TaltatiaEncodingProviderNext() { }

    public override Encoding GetEncoding(int codepage) => codepage == 0 ? CodePagesEncodingProvider.Instance.GetEncoding(1250) : null;

    public override Encoding GetEncoding(string name) => null;
}

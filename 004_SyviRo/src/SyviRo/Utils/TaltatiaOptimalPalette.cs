using System.Collections.Generic;
using System.Drawing;

namespace SyviRo.Utils;

#pragma warning disable IDE1006
/// <summary>
/// Compact ordered palettes, in the form of C# Lists.
/// </summary>
public static class TaltatiaOptimalPalette256
{
    /// <summary>
    /// A 256-color ordered palette.
    /// <br />total of 256 color differences ranging from 20 to 156
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly IReadOnlyList<Color> Colors = new List<Color>(256)
    {
        Color.FromArgb(255, 0, 0, 0), Color.FromArgb(255, 0, 0, 102), Color.FromArgb(255, 0, 0, 204), Color.FromArgb(255, 0, 23, 51), Color.FromArgb(255, 0, 23, 153),
        Color.FromArgb(255, 0, 23, 255), Color.FromArgb(255, 0, 46, 0), Color.FromArgb(255, 0, 46, 102), Color.FromArgb(255, 0, 46, 204), Color.FromArgb(255, 0, 69, 51),
        Color.FromArgb(255, 0, 69, 153), Color.FromArgb(255, 0, 69, 255), Color.FromArgb(255, 0, 92, 0), Color.FromArgb(255, 0, 92, 102), Color.FromArgb(255, 0, 92, 204),
        Color.FromArgb(255, 0, 115, 51), Color.FromArgb(255, 0, 115, 153), Color.FromArgb(255, 0, 115, 255), Color.FromArgb(255, 0, 139, 0), Color.FromArgb(255, 0, 139, 102),
        Color.FromArgb(255, 0, 139, 204), Color.FromArgb(255, 0, 162, 51), Color.FromArgb(255, 0, 162, 153), Color.FromArgb(255, 0, 162, 255), Color.FromArgb(255, 0, 185, 0),
        Color.FromArgb(255, 0, 185, 102), Color.FromArgb(255, 0, 185, 204), Color.FromArgb(255, 0, 208, 51), Color.FromArgb(255, 0, 208, 153), Color.FromArgb(255, 0, 208, 255),
        Color.FromArgb(255, 0, 231, 0), Color.FromArgb(255, 0, 231, 102), Color.FromArgb(255, 0, 231, 204), Color.FromArgb(255, 0, 255, 51), Color.FromArgb(255, 0, 255, 153),
        Color.FromArgb(255, 0, 255, 255), Color.FromArgb(255, 42, 0, 51), Color.FromArgb(255, 42, 0, 153), Color.FromArgb(255, 42, 0, 255), Color.FromArgb(255, 42, 23, 0),
        Color.FromArgb(255, 42, 23, 102), Color.FromArgb(255, 42, 23, 204), Color.FromArgb(255, 42, 46, 51), Color.FromArgb(255, 42, 46, 153), Color.FromArgb(255, 42, 46, 255),
        Color.FromArgb(255, 42, 69, 0), Color.FromArgb(255, 42, 69, 102), Color.FromArgb(255, 42, 69, 204), Color.FromArgb(255, 42, 92, 51), Color.FromArgb(255, 42, 92, 153),
        Color.FromArgb(255, 42, 92, 255), Color.FromArgb(255, 42, 115, 0), Color.FromArgb(255, 42, 115, 102), Color.FromArgb(255, 42, 115, 204), Color.FromArgb(255, 42, 139, 51),
        Color.FromArgb(255, 42, 139, 153), Color.FromArgb(255, 42, 139, 255), Color.FromArgb(255, 42, 162, 0), Color.FromArgb(255, 42, 162, 102), Color.FromArgb(255, 42, 162, 204),
        Color.FromArgb(255, 42, 185, 51), Color.FromArgb(255, 42, 185, 153), Color.FromArgb(255, 42, 185, 255), Color.FromArgb(255, 42, 208, 0), Color.FromArgb(255, 42, 208, 102),
        Color.FromArgb(255, 42, 208, 204), Color.FromArgb(255, 42, 231, 51), Color.FromArgb(255, 42, 231, 153), Color.FromArgb(255, 42, 231, 255), Color.FromArgb(255, 42, 255, 0),
        Color.FromArgb(255, 42, 255, 102), Color.FromArgb(255, 42, 255, 204), Color.FromArgb(255, 85, 0, 0), Color.FromArgb(255, 85, 0, 102), Color.FromArgb(255, 85, 0, 204),
        Color.FromArgb(255, 85, 23, 51), Color.FromArgb(255, 85, 23, 153), Color.FromArgb(255, 85, 23, 255), Color.FromArgb(255, 85, 46, 0), Color.FromArgb(255, 85, 46, 102),
        Color.FromArgb(255, 85, 46, 204), Color.FromArgb(255, 85, 69, 51), Color.FromArgb(255, 85, 69, 153), Color.FromArgb(255, 85, 69, 255), Color.FromArgb(255, 85, 92, 0),
        Color.FromArgb(255, 85, 92, 102), Color.FromArgb(255, 85, 92, 204), Color.FromArgb(255, 85, 115, 51), Color.FromArgb(255, 85, 115, 153), Color.FromArgb(255, 85, 115, 255),
        Color.FromArgb(255, 85, 139, 0), Color.FromArgb(255, 85, 139, 102), Color.FromArgb(255, 85, 139, 204), Color.FromArgb(255, 85, 162, 51), Color.FromArgb(255, 85, 162, 153),
        Color.FromArgb(255, 85, 162, 255), Color.FromArgb(255, 85, 185, 0), Color.FromArgb(255, 85, 185, 102), Color.FromArgb(255, 85, 185, 204), Color.FromArgb(255, 85, 208, 51),
        Color.FromArgb(255, 85, 208, 153), Color.FromArgb(255, 85, 208, 255), Color.FromArgb(255, 85, 231, 0), Color.FromArgb(255, 85, 231, 102), Color.FromArgb(255, 85, 231, 204),
        Color.FromArgb(255, 85, 255, 51), Color.FromArgb(255, 85, 255, 153), Color.FromArgb(255, 85, 255, 255), Color.FromArgb(255, 127, 0, 51), Color.FromArgb(255, 127, 0, 153),
        Color.FromArgb(255, 127, 0, 255), Color.FromArgb(255, 127, 23, 0), Color.FromArgb(255, 127, 23, 102), Color.FromArgb(255, 127, 23, 204), Color.FromArgb(255, 127, 46, 51),
        Color.FromArgb(255, 127, 46, 153), Color.FromArgb(255, 127, 46, 255), Color.FromArgb(255, 127, 69, 0), Color.FromArgb(255, 127, 69, 102), Color.FromArgb(255, 127, 69, 204),
        Color.FromArgb(255, 127, 92, 51), Color.FromArgb(255, 127, 92, 153), Color.FromArgb(255, 127, 92, 255), Color.FromArgb(255, 127, 115, 0), Color.FromArgb(255, 127, 115, 102),
        Color.FromArgb(255, 127, 115, 204), Color.FromArgb(255, 127, 139, 51), Color.FromArgb(255, 127, 139, 153), Color.FromArgb(255, 127, 139, 255), Color.FromArgb(255, 127, 162, 0),
        Color.FromArgb(255, 127, 162, 102), Color.FromArgb(255, 127, 162, 204), Color.FromArgb(255, 127, 185, 51), Color.FromArgb(255, 127, 185, 153), Color.FromArgb(255, 127, 185, 255),
        Color.FromArgb(255, 127, 208, 0), Color.FromArgb(255, 127, 208, 102), Color.FromArgb(255, 127, 208, 204), Color.FromArgb(255, 127, 231, 51), Color.FromArgb(255, 127, 231, 153),
        Color.FromArgb(255, 127, 231, 255), Color.FromArgb(255, 127, 255, 0), Color.FromArgb(255, 127, 255, 102), Color.FromArgb(255, 127, 255, 204), Color.FromArgb(255, 170, 0, 0),
        Color.FromArgb(255, 170, 0, 102), Color.FromArgb(255, 170, 0, 204), Color.FromArgb(255, 170, 23, 51), Color.FromArgb(255, 170, 23, 153), Color.FromArgb(255, 170, 23, 255),
        Color.FromArgb(255, 170, 46, 0), Color.FromArgb(255, 170, 46, 102), Color.FromArgb(255, 170, 46, 204), Color.FromArgb(255, 170, 69, 51), Color.FromArgb(255, 170, 69, 153),
        Color.FromArgb(255, 170, 69, 255), Color.FromArgb(255, 170, 92, 0), Color.FromArgb(255, 170, 92, 102), Color.FromArgb(255, 170, 92, 204), Color.FromArgb(255, 170, 115, 51),
        Color.FromArgb(255, 170, 115, 153), Color.FromArgb(255, 170, 115, 255), Color.FromArgb(255, 170, 139, 0), Color.FromArgb(255, 170, 139, 102), Color.FromArgb(255, 170, 139, 204),
        Color.FromArgb(255, 170, 162, 51), Color.FromArgb(255, 170, 162, 153), Color.FromArgb(255, 170, 162, 255), Color.FromArgb(255, 170, 185, 0), Color.FromArgb(255, 170, 185, 102),
        Color.FromArgb(255, 170, 185, 204), Color.FromArgb(255, 170, 208, 51), Color.FromArgb(255, 170, 208, 153), Color.FromArgb(255, 170, 208, 255), Color.FromArgb(255, 170, 231, 0),
        Color.FromArgb(255, 170, 231, 102), Color.FromArgb(255, 170, 231, 204), Color.FromArgb(255, 170, 255, 51), Color.FromArgb(255, 170, 255, 153), Color.FromArgb(255, 170, 255, 255),
        Color.FromArgb(255, 212, 0, 51), Color.FromArgb(255, 212, 0, 153), Color.FromArgb(255, 212, 0, 255), Color.FromArgb(255, 212, 23, 0), Color.FromArgb(255, 212, 23, 102),
        Color.FromArgb(255, 212, 23, 204), Color.FromArgb(255, 212, 46, 51), Color.FromArgb(255, 212, 46, 153), Color.FromArgb(255, 212, 46, 255), Color.FromArgb(255, 212, 69, 0),
        Color.FromArgb(255, 212, 69, 102), Color.FromArgb(255, 212, 69, 204), Color.FromArgb(255, 212, 92, 51), Color.FromArgb(255, 212, 92, 153), Color.FromArgb(255, 212, 92, 255),
        Color.FromArgb(255, 212, 115, 0), Color.FromArgb(255, 212, 115, 102), Color.FromArgb(255, 212, 115, 204), Color.FromArgb(255, 212, 139, 51), Color.FromArgb(255, 212, 139, 153),
        Color.FromArgb(255, 212, 139, 255), Color.FromArgb(255, 212, 162, 0), Color.FromArgb(255, 212, 162, 102), Color.FromArgb(255, 212, 162, 204), Color.FromArgb(255, 212, 185, 51),
        Color.FromArgb(255, 212, 185, 153), Color.FromArgb(255, 212, 185, 255), Color.FromArgb(255, 212, 208, 0), Color.FromArgb(255, 212, 208, 102), Color.FromArgb(255, 212, 208, 204),
        Color.FromArgb(255, 212, 231, 51), Color.FromArgb(255, 212, 231, 153), Color.FromArgb(255, 212, 231, 255), Color.FromArgb(255, 212, 255, 0), Color.FromArgb(255, 212, 255, 102),
        Color.FromArgb(255, 212, 255, 204), Color.FromArgb(255, 255, 0, 0), Color.FromArgb(255, 255, 0, 102), Color.FromArgb(255, 255, 0, 204), Color.FromArgb(255, 255, 23, 51),
        Color.FromArgb(255, 255, 23, 153), Color.FromArgb(255, 255, 23, 255), Color.FromArgb(255, 255, 46, 0), Color.FromArgb(255, 255, 46, 102), Color.FromArgb(255, 255, 46, 204),
        Color.FromArgb(255, 255, 69, 51), Color.FromArgb(255, 255, 69, 153), Color.FromArgb(255, 255, 69, 255), Color.FromArgb(255, 255, 92, 0), Color.FromArgb(255, 255, 92, 102),
        Color.FromArgb(255, 255, 92, 204), Color.FromArgb(255, 255, 115, 51), Color.FromArgb(255, 255, 115, 153), Color.FromArgb(255, 255, 115, 255), Color.FromArgb(255, 255, 139, 0),
        Color.FromArgb(255, 255, 139, 102), Color.FromArgb(255, 255, 139, 204), Color.FromArgb(255, 255, 162, 51), Color.FromArgb(255, 255, 162, 153), Color.FromArgb(255, 255, 162, 255),
        Color.FromArgb(255, 255, 185, 0), Color.FromArgb(255, 255, 185, 102), Color.FromArgb(255, 255, 185, 204), Color.FromArgb(255, 255, 208, 51), Color.FromArgb(255, 255, 208, 153),
        Color.FromArgb(255, 255, 208, 255), Color.FromArgb(255, 255, 231, 0), Color.FromArgb(255, 255, 231, 102), Color.FromArgb(255, 255, 231, 204), Color.FromArgb(255, 255, 255, 51),
        Color.FromArgb(255, 255, 255, 153), Color.FromArgb(255, 255, 255, 255), Color.FromArgb(255, 204, 204, 204), Color.FromArgb(255, 153, 153, 153), Color.FromArgb(255, 102, 102, 102),
        Color.FromArgb(255, 51, 51, 51)
    };
}

/// <summary>
/// Compact ordered palettes, in the form of C# Lists.
/// </summary>
public static class TaltatiaOptimalPalette16
{
    /// <summary>
    /// A 16-color progressively different palette of common colors. 0=black, 1=DarkGray, 2=LightGray, 3=White, 4=Blue, 5=LightBlue, 6=Cyan, 7=Green, 8=LightGreen, 9=Yellow, 10=Brown, 11=Orange, 12=Tan, 13=Red, 14=Purple, 15=Pink
    /// <br />16 color differences ranging from 36% to 68.2%
    /// </summary>
    [TaltatiaStaticConstantOK]
    public static readonly IReadOnlyList<Color> Colors = new List<Color>(16)
    {
        System.Drawing.Color.Black, System.Drawing.Color.DarkGray, System.Drawing.Color.LightGray, System.Drawing.Color.White, System.Drawing.Color.Blue,
        System.Drawing.Color.LightBlue, System.Drawing.Color.Cyan, System.Drawing.Color.Green, System.Drawing.Color.LightGreen, System.Drawing.Color.Yellow,
        System.Drawing.Color.Brown, System.Drawing.Color.Orange, System.Drawing.Color.Tan, System.Drawing.Color.Red, System.Drawing.Color.Purple, System.Drawing.Color.Pink
    };
}

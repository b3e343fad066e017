/*
 * Saves and loads text files in the temp folder, in a given folder, or in a per-user
 * application-data folder chosen with the marker "APP". The content can optionally be passed
 * through LocalUtils encryption and compression. Loading reverses the save order, decompressing
 * before decrypting. Errors are printed to the console and reported as a null result. VisualHelper
 * walks up the Avalonia visual tree to the nearest element of a given type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MELTETIX.SimpleTestGUI.Utilities;

public static class TempFileHelper
{
    public static async Task<string?> SaveToTempFileAsync(string? content, string path = "", string? fileName = "temp.txt", bool Encrypt = false)
    {
        // "APP" selects a MELTETIX.SimpleTestGUI folder under the user's application data.
        if (path == "APP")
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            path = Path.Combine(path, "MELTETIX.SimpleTestGUI");
            Directory.CreateDirectory(path);
        }
        else if (string.IsNullOrEmpty(path))
        {
            path = Path.GetTempPath();
        }

        // A null or empty file name writes nothing and returns null; otherwise the method returns
        // the full path it wrote to.
        if (!string.IsNullOrEmpty(fileName))
        {
            try
            {
                string tempFile = Path.Combine(path, fileName);
                if (Encrypt) content = LocalUtils.Compress(LocalUtils.Encrypt(content));
                await File.WriteAllTextAsync(tempFile, content);
                return tempFile;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Chyba při ukládání souboru: " + ex.Message);
                return null;
            }
        }
        else
            return null;
    }

    public static async Task<string?> LoadFromFileAsync(string? path = "", string? fileName = "temp.txt", bool Encrypt = false)
    {
        if (path == "APP")
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            path = Path.Combine(path, "MELTETIX.SimpleTestGUI");
        }
        else if (string.IsNullOrEmpty(path))
        {
            path = Path.GetTempPath();
        }

        try
        {
            // A missing file gives null. The "APP" folder is not created here, so before any save
            // it does not exist and the result is null.
            if (File.Exists(Path.Combine(path, fileName)))
            {
                var _temp = await File.ReadAllTextAsync(Path.Combine(path, fileName));
                if (Encrypt)
                    return LocalUtils.Decrypt(LocalUtils.Decompress(_temp));
                else
                    return _temp;
            }
            else
                return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Chyba při načítání souboru: " + ex.Message);
            return null;
        }
    }
}
public static class VisualHelper
{
    /// <summary>
    /// The starting element is tested first, so it is returned when it is already of type T. Null
    /// comes back when no element up the chain matches.
    /// </summary>
    public static T? GetVisualParent<T>(Visual? child) where T : Visual
    {
        while (child != null && !(child is T))
        {
            child = child.GetVisualParent();
        }

        return child as T;
    }
}

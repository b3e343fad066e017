using System;
using System.IO;
using System.Threading;
using System.Xml;
using SyviRo.Loader.CommunicationCore;

namespace SyviRo.Loader.Win;

/// <summary>
/// Folders and files the Win loader shares with the communication service. The folder paths come
/// from CommunicationCore's ClientHelper, so the loader looks where the service writes.
/// </summary>
public static class LoaderStoragePaths
{
    private const string LoaderXmlFileName = "Loader.xml";
    private const int LoadRetryCount = 5;
    private const int LoadRetryDelayMilliseconds = 100;

    public static string GetLocalUserFolderPath()
    {
        return ClientHelper.GetLocalUserFolderPath(false);
    }

    public static string GetProgramDataFolderPath(bool ensureExists = false)
    {
        return ClientHelper.GetProgramDataFolderPath(ensureExists);
    }

    /// <summary>
    /// Value of "#name=value;" (or of a "#name_BEGIN;...#name_END;" block) in the text; empty when
    /// the directive is absent.
    /// </summary>
    public static string GetDirective(string text, string directiveName, StringComparison comparisonType)
    {
        return SyviRo.Utils.StringExtensions.GetDirective(text, directiveName, comparisonType);
    }

    /// <summary>
    /// The user's own Loader.xml when it exists; null otherwise, so the caller falls back to the
    /// shared copy.
    /// </summary>
    public static string ResolveExistingLoaderXmlPath(string userFolderPath)
    {
        if (string.IsNullOrWhiteSpace(userFolderPath))
        {
            return null;
        }

        string loaderXmlPath = Path.Combine(userFolderPath, LoaderXmlFileName);
        return File.Exists(loaderXmlPath) ? loaderXmlPath : null;
    }

    /// <summary>
    /// The service may be copying the file at this moment, so a locked or half-written file is
    /// read again after a short pause; the last failure is thrown.
    /// </summary>
    public static XmlDocument LoadLoaderXmlWithRetry(string loaderXmlPath)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(loaderXmlPath);
                return document;
            }
            catch (Exception exception) when (attempt < LoadRetryCount && (exception is IOException || exception is XmlException))
            {
                Thread.Sleep(LoadRetryDelayMilliseconds);
            }
        }
    }
}

using System;
using SyviRo.Utils;

namespace SyviRo.Loader.Win;

/// <summary>
/// Turns a "#URL=taltatia://firm:user:password@server/path;" start argument into the directives
/// the service and the visual loader read: #F=!firm; #U=user; #DO_LOGIN; #P=password; #SA=server;
/// #URL_PATH=path;. The #URL directive itself is removed; the other arguments follow unchanged.
/// </summary>
public static class WinLoaderUrlTransformer
{
    public static void ProcessUrl(ref string commandLine)
    {
        string urlOpt = commandLine.GetDirective("URL", StringComparison.Ordinal).PBTrim();
        if (string.IsNullOrEmpty(urlOpt))
            return;

        urlOpt = urlOpt.RemoveFromBegin("taltatia:");
        urlOpt = urlOpt.RemoveFromBegin("//");
        // "mnid/..." names no server: the leading "/" leaves an empty server part.
        if (urlOpt.StartsWith("mnid/", StringComparison.Ordinal))
            urlOpt = "/" + urlOpt;

        // Positions are 1-based; 0 means not found.
        int pos = urlOpt.PBPos("/", StringComparison.Ordinal);
        if (pos <= 0)
            pos = urlOpt.PBLen() + 1;
        string authInfo = urlOpt.PBLeft(pos - 1);
        string urlPath = urlOpt.PBMid(pos + 1);
        pos = authInfo.PBPos("@", StringComparison.Ordinal);
        string credentials = authInfo.PBLeft(pos - 1);
        string serverAlias = authInfo.PBMid(pos + 1);
        pos = credentials.PBPos(":", StringComparison.Ordinal);
        if (pos <= 0)
            pos = credentials.PBLen() + 1;
        string firm = credentials.PBLeft(pos - 1);
        string user = credentials.PBMid(pos + 1);
        pos = user.PBPos(":", StringComparison.Ordinal);
        if (pos <= 0)
            pos = user.PBLen() + 1;
        string password = user.PBMid(pos + 1);
        user = user.PBLeft(pos - 1);

        string newCommandLine = "";
        if (!string.IsNullOrEmpty(firm))
            newCommandLine += ("!" + firm).ToDirective("F");
        if (!string.Equals(user, "nologin", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(user, "integrated", StringComparison.OrdinalIgnoreCase))
                newCommandLine += "#DO_INTEGRATED_LOGIN=TRY;";
            else if (!string.IsNullOrEmpty(user))
                newCommandLine += user.ToDirective("U");
            newCommandLine += "#DO_LOGIN;";
        }
        if (!string.IsNullOrEmpty(password))
            newCommandLine += password.ToDirective("P");
        if (!string.IsNullOrEmpty(serverAlias))
            newCommandLine += serverAlias.ToDirective("SA");
        if (!string.IsNullOrEmpty(urlPath))
            newCommandLine += urlPath.ToDirective("URL_PATH");
        commandLine = newCommandLine + commandLine.RemoveDirective("URL");
    }
}

/*
 * Checks, at most once a day, whether a newer application version is published. Run returns that
 * version string or null. GetVersion downloads the text over FTP, and CompareVersions compares it
 * part by part with the installed PlatformInfo version.
 */
using Core;
using static Core.Config;
using CryptoIO;
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Logic.POSTerminal
{
public static class UpdateNotoficationManager
{
    static readonly Regex VersionParser = new Regex(@"(\d+)\.(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled | RegexOptions.Singleline);
    static DateTime _lastCheckDate = DateTime.MinValue;
    public static string Run()
    {
        // Throttles the check to one attempt per 24 hours of process lifetime.
        if (_lastCheckDate.AddDays(1) >= DateTime.Now) 
        {
            return null;
        }

        // The time is recorded before the attempt, so a failed download also waits a day before
        // retrying.
        _lastCheckDate = DateTime.Now;

        try
        {
            // Any failure (network, parse or overflow) is swallowed, and Run reports no update.
            string version = GetVersion();
            if (CompareVersion(version))
            {
                return version;
            }

        }
        catch
        {

        }

        return null;
    }

    static string GetVersion()
    {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://ftp.sta.gov.ua/electornna_zvitnist_install&update/Version");
        
        request.Method = WebRequestMethods.Ftp.DownloadFile;
        // TimeoutSeconds is converted to the milliseconds that FtpWebRequest expects.
        request.Timeout = POSTerminalService.TimeoutSeconds * 1000;
        using (Stream responseStream = request.GetResponse().GetResponseStream())
        {
            using (StreamReader reader = new StreamReader(responseStream))
            {
               return reader.ReadToEnd();
            }
        }
    }

    static bool CompareVersion(string serverVersion)
    {
        return CompareVersions(serverVersion, PlatformInfo.GetVersion()) > 0;
    }

    static int CompareVersions(string version1, string version2)
    {
        if(string.IsNullOrWhiteSpace(version1))
        {
            throw new ArgumentNullException(nameof(version1));
        }

        if (string.IsNullOrWhiteSpace(version2))
        {
            throw new ArgumentNullException(nameof(version2));
        }

        // The pattern is not anchored, so surrounding text such as a trailing newline is allowed,
        // but exactly one four-part version must appear.
        var ver1Match = VersionParser.Matches(version1);
        if (ver1Match.Count != 1 || ver1Match[0].Groups.Count != 5)
        {
            throw new ArgumentException("version1: " + version1);
        }

        var ver2Match = VersionParser.Matches(version2);
        if (ver2Match.Count != 1 || ver2Match[0].Groups.Count != 5)
        {
            throw new ArgumentException("version2: " + version2);
        }

        for (int i = 1; i < ver1Match[0].Groups.Count; i++)
        {
            int v1 = Convert.ToInt32(ver1Match[0].Groups[i].Value);
            int v2 = Convert.ToInt32(ver2Match[0].Groups[i].Value);

            if (v1 < v2)
            {
                return -1;
            }
            else if (v1 > v2)
            {
                return 1;
            }
        }

        return 0;
    }
}
}

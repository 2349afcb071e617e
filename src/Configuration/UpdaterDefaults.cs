/*
 * Compile-time defaults for the FTP connection, the check interval and startup behaviour, plus the
 * built-in list of applications the updater checks.
 */
using System.Collections.Generic;
using DrariRio.Models;

namespace DrariRio.Configuration;

public static class UpdaterDefaults
{
    public const string FtpHost = "ftp://ftp.selvebex.example";
    public const string FtpBasePath = "/SelveBex/Windows";
    public const string AppsCatalogPath = "/SelveBex/apps.xml";
    public const string FtpUsername = "AltaLin@selvebex.example";
    public const string FtpPassword = "<FTP_PASSWORD>";
    public const bool UsePassive = true;
    public const bool EnableSsl = false;
    public const int CheckIntervalMinutes = 60;
    public const bool AutoStartWithWindows = true;

    /// <summary>
    /// Builds a new list on each call, because VersionChecker mutates these AppInfo objects; every
    /// entry has an absolute FTP path, so its URIs go through BuildAbsoluteUri, and only the last
    /// one is an IIS application.
    /// </summary>
    public static IList<AppInfo> CreateApplications()
    {
        return new List<AppInfo>
        {
            new("IGCamara", "IGCamara", "Windows", "Desktop", "/SelveBex/Windows/IGCamara", false) { SortOrder = 1 },
            new("IGInicioLinha", "IGInicioLinha", "Windows", "Desktop", "/SelveBex/Windows/IGInicioLinha", false) { SortOrder = 2 },
            new("InspGest", "InspGest", "Windows", "Desktop", "/SelveBex/Windows/InspGest", false) { SortOrder = 3 },
            new("IGServico", "IGServico IIS", "Windows", "IIS", "/SelveBex/Windows/IGServico", true) { SortOrder = 4 }
        };
    }
}

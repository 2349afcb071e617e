/*
 * Data passed between the version check and installation: AppInfo holds an application's identity
 * plus the results of its latest check, VersionInfo one published version from versions.xml or a
 * version folder, InstallInfo the instructions from that version's install.xml, and UpdateProgress
 * a progress report.
 */
using System;
using System.Collections.Generic;

namespace DrariRio.Models;

/// <summary>
/// Unknown is the starting state; VersionChecker sets NotInstalled, Installed, UpdateAvailable or
/// Updated from its comparison, and Failed when a check throws.
/// </summary>
public enum AppUpdateState
{
    Unknown,
    NotInstalled,
    Installed,
    UpdateAvailable,
    Updated,
    Installing,
    Failed
}

public sealed class AppInfo
{
    /// <summary>
    /// Uses the Windows platform, derives the type from the IIS flag and leaves FtpPath empty, so
    /// FTP URIs are built from the configured base path plus the id.
    /// </summary>
    public AppInfo(string id, string displayName, bool isIisApplication)
        : this(id, displayName, "Windows", isIisApplication ? "IIS" : "Desktop", string.Empty, isIisApplication)
    {
    }

    public AppInfo(string id, string displayName, string platform, string appType, string ftpPath, bool isIisApplication)
    {
        Id = id;
        DisplayName = displayName;
        Platform = platform;
        AppType = appType;
        FtpPath = ftpPath;
        IsIisApplication = isIisApplication;
        State = AppUpdateState.Unknown;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Platform { get; }
    public string AppType { get; }
    public string FtpPath { get; }
    public string? Description { get; set; }
    public string? Publisher { get; set; }
    public string? TargetOs { get; set; }
    public string? Architecture { get; set; }
    public string? Channel { get; set; }
    public string? Website { get; set; }
    public int SortOrder { get; set; }
    public bool IsIisApplication { get; }
    public Version? InstalledVersion { get; set; }
    public VersionInfo? AvailableVersion { get; set; }
    public InstallInfo? InstallInfo { get; set; }
    public AppUpdateState State { get; set; }
    public string? LastError { get; set; }
    public bool ExistsLocally { get; set; }
    public string? IconLocalPath { get; set; }

    public long DownloadSizeBytes => AvailableVersion?.SizeBytes ?? 0;
    /// <summary>
    /// Prefers the install.xml value when it is positive, then the versions.xml value, then 0; a
    /// null InstallInfo makes the comparison false. Example: install 0 and version 500 give 500.
    /// </summary>
    public long RequiredSpaceBytes => InstallInfo?.RequiredSpaceBytes > 0
        ? InstallInfo.RequiredSpaceBytes
        : AvailableVersion?.RequiredSpaceBytes ?? 0;
}

public sealed class VersionInfo
{
    public Version? Number { get; set; }
    public string? Folder { get; set; }
    public string? ZipFile { get; set; }
    public string? IconFile { get; set; }
    public long SizeBytes { get; set; }
    public long RequiredSpaceBytes { get; set; }
    public DateTime? ReleaseDate { get; set; }
    public int SortOrder { get; set; }
}

public sealed class InstallInfo
{
    /// <summary>
    /// Shortcuts default to on, matching the fallback ParseInstallInfo uses when install.xml omits
    /// them; PreservePaths is get-only and filled through Add.
    /// </summary>
    public InstallInfo()
    {
        PreservePaths = new List<string>();
        CreateDesktopShortcut = true;
        CreateStartMenuShortcut = true;
    }

    public string? ZipFile { get; set; }
    public string? TargetFolder { get; set; }
    public string? ExecutablePath { get; set; }
    public bool CreateDesktopShortcut { get; set; }
    public bool CreateStartMenuShortcut { get; set; }
    public IList<string> PreservePaths { get; }
    public string? ServiceName { get; set; }
    public string? IisSiteName { get; set; }
    public string? IisAppPoolName { get; set; }
    public long RequiredSpaceBytes { get; set; }
}

public sealed class UpdateProgress
{
    public string? AppId { get; set; }
    public string? Message { get; set; }
    public int OverallPercent { get; set; }
    public int FilePercent { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
}

/*
 * Builds the updater's folder layout from three Windows special folders: applications, updater,
 * temp and downloads under Root in Program Files (x86), logs and shared configuration under
 * DataRoot in common application data, and a per-user configuration file under local application
 * data. Paths are computed once in the constructor and nothing touches the disk until an Ensure
 * method runs. Each application gets a folder named by its id under Root, with its backups nested
 * inside.
 */
using System;
using System.IO;
using System.Linq;

namespace DrariRio.Application;

public sealed class AppPaths
{
    public AppPaths()
    {
        Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SelveBex");
        DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelveBex");
        UserDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveBex");
        Updater = Path.Combine(Root, "Updater");
        Temp = Path.Combine(Root, "Temp");
        Downloads = Path.Combine(Root, "Downloads");
        Logs = Path.Combine(DataRoot, "Logs");
        ConfigDirectory = Path.Combine(DataRoot, "Updater");
        ConfigFile = Path.Combine(ConfigDirectory, "ftp.config.xml");
        UserConfigFile = Path.Combine(UserDataRoot, "Updater", "ftp.config.xml");
        LegacyConfigFile = Path.Combine(Updater, "ftp.config.xml");
    }

    public string Root { get; }
    public string DataRoot { get; }
    public string UserDataRoot { get; }
    public string Updater { get; }
    public string Temp { get; }
    public string Downloads { get; }
    public string Logs { get; }
    public string ConfigDirectory { get; }
    public string ConfigFile { get; }
    public string UserConfigFile { get; }
    public string LegacyConfigFile { get; }

    /// <summary>
    /// CreateDirectory does nothing for folders that already exist, so both Ensure methods can be
    /// called repeatedly; Logs is created by either.
    /// </summary>
    public void EnsureBaseDirectories()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Updater);
        Directory.CreateDirectory(Temp);
        Directory.CreateDirectory(Downloads);
        Directory.CreateDirectory(Logs);
    }

    public void EnsureDataDirectories()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(ConfigDirectory);
        Directory.CreateDirectory(Logs);
    }

    public string GetApplicationPath(string appId) => Path.Combine(Root, appId);

    public string GetBackupsPath(string appId) => Path.Combine(GetApplicationPath(appId), "Backups");

    /// <summary>
    /// A folder counts as installed only if it holds at least one file or a subfolder other than
    /// Backups, so a folder whose only content is the Backups subfolder from GetBackupsPath returns
    /// false.
    /// </summary>
    public bool ApplicationExists(string appId)
    {
        var directory = GetApplicationPath(appId);
        if (!Directory.Exists(directory))
        {
            return false;
        }

        if (Directory.GetFiles(directory).Length > 0)
        {
            return true;
        }

        return Directory.GetDirectories(directory).Any(item =>
            !Path.GetFileName(item).Equals("Backups", StringComparison.OrdinalIgnoreCase));
    }
}

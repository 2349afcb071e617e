using System;
using DrariRio.Application;
using DrariRio.Configuration;
using DrariRio.Forms;
using DrariRio.Services;

namespace DrariRio;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        var paths = new AppPaths();
        paths.EnsureBaseDirectories();
        var configuration = FtpConfiguration.Load(paths);
        var startupService = new StartupService();
        if (configuration.AutoStartWithWindows && !startupService.IsEnabled()) startupService.Enable();

        var form = CreateUpdaterForm(paths, configuration);
        using (var tray = new TrayService(
                   (s, e) => form.ShowUpdater(),
                   (s, e) => form.CheckUpdates(),
                   (s, e) => form.UpdateSelected(),
                   (s, e) => form.ViewLogs(),
                   (s, e) => System.Windows.Forms.Application.Exit()))
        {
            form.UpdatesFound += (s, text) => tray.ShowNotification("SelveBex Updater", text);
            System.Windows.Forms.Application.Run(form);
        }
    }

    public static UpdaterForm CreateUpdaterForm(AppPaths paths, FtpConfiguration configuration)
    {
        var logService = new LogService(paths);
        var ftpService = new FtpService(configuration);
        var versionChecker = new VersionChecker(paths, configuration, ftpService, logService);
        var installerService = new InstallerService(paths, configuration, ftpService, new BackupService(paths, logService),
            new IisServiceManager(logService), new ShortcutService(logService), new PermissionService(logService), logService);
        return new UpdaterForm(UpdaterDefaults.CreateApplications(), versionChecker, new UpdateService(installerService, logService), logService,
            configuration.CheckIntervalMinutes);
    }
}

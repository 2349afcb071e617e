/*
 * Drives the whole update path against the shared host fixture: the helper first runs
 * VersionChecker over the apps, then hands them to UpdateService with a fully wired
 * InstallerService. The tests cover fresh installs, updates that keep preserved files, rollback
 * after a failed install, the stop/start order of IIS commands and the error raised by a failing
 * command. The "host" collection keeps these tests from running in parallel with StartTests. This
 * matters because one of them changes the process-wide windir variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrariRio.Models;
using DrariRio.Services;
using Xunit;

namespace SelveBexUpdater.Tests;

[Collection("host")]
public sealed class UpdateTests
{
    private readonly HostFixture host;
    private readonly LogService logService;

    public UpdateTests(HostFixture host)
    {
        this.host = host;
        logService = new LogService(host.Paths);
    }

    [Fact]
    public async Task UpdateInstallsNewAppAndUpdatesInstalledOneKeepingPreservePaths()
    {
        host.WriteFile("/Update/Novo/versions.xml", "<versions><version number=\"1.0\" /></versions>");
        host.WriteFile("/Update/Novo/V1.0/install.xml", "<install><executable>bin/Novo.exe</executable></install>");
        host.WriteZip("/Update/Novo/V1.0/app.zip", "bin/Novo.exe", "novo");
        host.WriteFile("/Update/Antigo/versions.xml", "<versions><version number=\"2.0\" /></versions>");
        host.WriteFile("/Update/Antigo/V2.0/install.xml", "<install><preserve>config.xml</preserve></install>");
        host.WriteZip("/Update/Antigo/V2.0/app.zip", "Antigo.exe", "2.0", "config.xml", "do pacote");
        // The local copy is at 1.0 with config.xml set to "local", while the 2.0 zip carries its
        // own config.xml. The preserve entry must keep the local text.
        var antigoPath = InstallLocally("Antigo", "1.0", "config.xml", "local");
        var novo = new AppInfo("Novo", "Novo", "Windows", "Desktop", "/Update/Novo", false);
        var antigo = new AppInfo("Antigo", "Antigo", "Windows", "Desktop", "/Update/Antigo", false);
        var reports = new Reports();

        // Novo is passed first, so its reports come before Antigo's.
        await UpdateAsync(reports, novo, antigo);

        var novoPath = host.Paths.GetApplicationPath("Novo");
        Assert.Equal(AppUpdateState.Updated, novo.State);
        Assert.Equal("novo", File.ReadAllText(Path.Combine(novoPath, "bin", "Novo.exe")));
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(novoPath, "version.txt")));
        Assert.Contains("URL=" + new Uri(Path.GetFullPath(Path.Combine(novoPath, "bin", "Novo.exe"))).AbsoluteUri,
            File.ReadAllText(Path.Combine(host.Desktop, "Novo.url")));

        Assert.Equal(AppUpdateState.Updated, antigo.State);
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(antigoPath, "Antigo.exe")));
        Assert.Equal("local", File.ReadAllText(Path.Combine(antigoPath, "config.xml")));
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(antigoPath, "version.txt")));
        // Updating an installed app must leave exactly one zip backup of the previous copy.
        Assert.Single(Directory.GetFiles(host.Paths.GetBackupsPath("Antigo"), "*.zip"));

        // With two apps, Novo's last report must sit at 50 and the final report at 100. The
        // overall percent is therefore expected to reach 50 per finished app.
        Assert.Equal(50, reports.Items.Last(r => r.AppId == "Novo").OverallPercent);
        Assert.Equal(100, reports.Items.Last().OverallPercent);
        // At least one Novo report must show the file fully downloaded, with bytes equal to the
        // total.
        Assert.Contains(reports.Items, r => r.AppId == "Novo" && r.FilePercent == 100 && r.BytesDownloaded == r.TotalBytes);
    }

    [Fact]
    public async Task UpdateThatFailsRollsBackToTheBackup()
    {
        host.WriteFile("/Update/Partido/versions.xml", "<versions><version number=\"2.0\" /></versions>");
        host.WriteFile("/Update/Partido/V2.0/install.xml", "<install />");
        // The app.zip is plain text, so extracting it fails after the installed 1.0 copy has been
        // backed up.
        host.WriteFile("/Update/Partido/V2.0/app.zip", "isto não é um zip");
        var appPath = InstallLocally("Partido", "1.0", "dados.txt", "antes");
        var partido = new AppInfo("Partido", "Partido", "Windows", "Desktop", "/Update/Partido", false);
        host.WriteFile("/Update/Meio/versions.xml", "<versions><version number=\"2.0\" /></versions>");
        host.WriteFile("/Update/Meio/V2.0/install.xml", "<install />");
        // The entry "version.txt/bloqueia" makes version.txt a directory in the package, so
        // writing the version file fails after the new files are extracted.
        host.WriteZip("/Update/Meio/V2.0/app.zip", "novo.txt", "novo", "version.txt/bloqueia", "version.txt não pode ser escrito");
        var meioPath = host.Paths.GetApplicationPath("Meio");
        Directory.CreateDirectory(meioPath);
        File.WriteAllText(Path.Combine(meioPath, "dados.txt"), "antes");
        var meio = new AppInfo("Meio", "Meio", "Windows", "Desktop", "/Update/Meio", false);

        await UpdateAsync(new Reports(), partido, meio);

        Assert.Equal(AppUpdateState.Failed, partido.State);
        Assert.False(string.IsNullOrWhiteSpace(partido.LastError));
        // GetFiles lists only files, so a backup folder inside appPath would not show here. What
        // matters is that the folder holds just the two original files with their old contents.
        Assert.Equal(new[] { "dados.txt", "version.txt" }, Directory.GetFiles(appPath).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Equal("antes", File.ReadAllText(Path.Combine(appPath, "dados.txt")));
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(appPath, "version.txt")));
        Assert.Equal(AppUpdateState.Failed, meio.State);
        // Meio had no version.txt, so after rollback only its original dados.txt and the Backups
        // folder may remain. novo.txt and the version.txt directory must both be gone.
        Assert.Equal(new[] { "Backups", "dados.txt" }, Directory.GetFileSystemEntries(meioPath).Select(Path.GetFileName).OrderBy(f => f));
    }

    [Fact]
    public async Task UpdateOfIisAppStopsThenStartsPoolSiteAndService()
    {
        host.WriteFile("/Update/Servico/versions.xml", "<versions><version number=\"1.0\" /></versions>");
        host.WriteFile("/Update/Servico/V1.0/install.xml",
            "<install><iisSite>Site</iisSite><iisAppPool>Pool</iisAppPool><serviceName>Svc</serviceName></install>");
        host.WriteZip("/Update/Servico/V1.0/app.zip", "web.config", "<configuration />");
        var servico = new AppInfo("Servico", "Servico", "Windows", "IIS", "/Update/Servico", true);
        var log = Path.Combine(HostFixture.Stubs, "System32", "calls.log");
        // The stub commands append to calls.log, so it is deleted first and holds only this run's
        // calls.
        File.Delete(log);

        await UpdateAsync(new Reports(), servico);

        Assert.Equal(AppUpdateState.Updated, servico.State);
        // Stopping goes app pool, site, then service; starting runs in the reverse order.
        Assert.Equal(new[]
        {
            "appcmd.exe stop apppool /apppool.name:Pool", "appcmd.exe stop site /site.name:Site", "sc.exe stop Svc",
            "sc.exe start Svc", "appcmd.exe start site /site.name:Site", "appcmd.exe start apppool /apppool.name:Pool"
        }, File.ReadAllLines(log));
    }

    [Fact]
    public async Task IisCommandThatFailsIsAnExceptionNamingIt()
    {
        var windir = Path.Combine(host.Root, "windir-failing");
        Directory.CreateDirectory(Path.Combine(windir, "System32"));
        var sc = Path.Combine(windir, "System32", "sc.exe");
        // The stub sc.exe is a shell script that exits with code 3. chmod makes it runnable on the
        // Unix host.
        File.WriteAllText(sc, "#!/bin/sh\nexit 3\n");
        System.Diagnostics.Process.Start("chmod", "+x " + sc)!.WaitForExit();
        Environment.SetEnvironmentVariable("windir", windir);
        try
        {
            var app = new AppInfo("Falha", "Falha", true) { InstallInfo = new InstallInfo { ServiceName = "Svc" } };
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new IisServiceManager(logService).StopAsync(app));
            Assert.Contains("sc.exe", error.Message);
            // The message must name the command and its exit code 3.
            Assert.Contains("código 3", error.Message);
        }
        finally
        {
            // windir is restored to the stubs folder so later IIS tests keep finding the logging
            // stubs.
            Environment.SetEnvironmentVariable("windir", HostFixture.Stubs);
        }
    }

    private string InstallLocally(string appId, string version, string file, string text)
    {
        var appPath = host.Paths.GetApplicationPath(appId);
        Directory.CreateDirectory(appPath);
        File.WriteAllText(Path.Combine(appPath, "version.txt"), version);
        File.WriteAllText(Path.Combine(appPath, file), text);
        return appPath;
    }

    /// <summary>
    /// CheckAsync runs first so each app's state and target version come from the FTP tree before
    /// UpdateSelectedAsync acts on them.
    /// </summary>
    private async Task UpdateAsync(IProgress<UpdateProgress> progress, params AppInfo[] apps)
    {
        var ftpService = new FtpService(host.Configuration);
        await new VersionChecker(host.Paths, host.Configuration, ftpService, logService).CheckAsync(apps, CancellationToken.None);
        var installer = new InstallerService(host.Paths, host.Configuration, ftpService, new BackupService(host.Paths, logService),
            new IisServiceManager(logService), new ShortcutService(logService), new PermissionService(logService), logService);
        await new UpdateService(installer, logService).UpdateSelectedAsync(apps, progress, CancellationToken.None);
    }

    /// <summary>
    /// Report appends directly to the list instead of posting as Progress&lt;T&gt; does. Items
    /// therefore holds every report, in order, once the update's await returns.
    /// </summary>
    private sealed class Reports : IProgress<UpdateProgress>
    {
        public List<UpdateProgress> Items { get; } = new List<UpdateProgress>();

        public void Report(UpdateProgress value) => Items.Add(value);
    }
}

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DrariRio.Models;
using DrariRio.Services;
using Xunit;

namespace SelveBexUpdater.Tests;

[Collection("host")]
public sealed class CheckTests
{
    private readonly HostFixture host;

    public CheckTests(HostFixture host)
    {
        this.host = host;
    }

    [Fact]
    public async Task CheckChoosesNewestVersionAndReadsItsInstallInfo()
    {
        host.WriteFile("/Check/Listed/versions.xml",
            "<versions><version number=\"1.0\" folder=\"V1.0\" /><version number=\"1.2\" folder=\"V1.2\" /></versions>");
        host.WriteFile("/Check/Listed/V1.2/install.xml",
            "<install><zip>pacote.zip</zip><preserve>config.xml</preserve><preserve path=\"dados\" /></install>");
        host.WriteZip("/Check/Listed/V1.2/pacote.zip", "app.exe", "v1.2");
        host.WriteFile("/Check/Listed/V1.2/app.png", "png");
        host.WriteFile("/Check/Folders/versions.xml", "<versions />");
        host.WriteFile("/Check/Folders/V1.0/install.xml", "<install />");
        host.WriteFile("/Check/Folders/V2.1a/install.xml", "<install />");
        var listed = new AppInfo("Listed", "Listed", "Windows", "Desktop", "/Check/Listed", false);
        var missing = new AppInfo("Missing", "Missing", "Windows", "Desktop", "/Check/Missing", false);
        var folders = new AppInfo("Folders", "Folders", "Windows", "Desktop", "/Check/Folders", false);

        await CreateChecker().CheckAsync(new[] { listed, missing, folders }, CancellationToken.None);

        Assert.Equal(AppUpdateState.UpdateAvailable, listed.State);
        Assert.Equal(new Version(1, 2), listed.AvailableVersion!.Number);
        Assert.Equal("pacote.zip", listed.AvailableVersion.ZipFile);
        Assert.Equal(new FileInfo(Path.Combine(host.FtpRoot, "Check/Listed/V1.2/pacote.zip")).Length, listed.DownloadSizeBytes);
        Assert.Equal(new[] { "config.xml", "dados" }, listed.InstallInfo!.PreservePaths);
        Assert.Equal("png", File.ReadAllText(listed.IconLocalPath!));

        Assert.Equal(AppUpdateState.NotInstalled, missing.State);
        Assert.Equal("Sem versions.xml no FTP", missing.LastError);

        Assert.Equal(new Version(2, 1, 1), folders.AvailableVersion!.Number);
        Assert.Equal("V2.1a", folders.AvailableVersion.Folder);
    }

    [Fact]
    public async Task CheckComparesTheInstalledVersionTxt()
    {
        host.WriteFile("/Check/Current/versions.xml", "<versions><version number=\"3.0\" size=\"2 KB\" /></versions>");
        host.WriteFile("/Check/Current/V3.0/install.xml", "<install />");
        var current = new AppInfo("Current", "Current", "Windows", "Desktop", "/Check/Current", false);
        Directory.CreateDirectory(host.Paths.GetApplicationPath("Current"));
        File.WriteAllText(Path.Combine(host.Paths.GetApplicationPath("Current"), "version.txt"), "3.0");

        await CreateChecker().CheckAsync(new[] { current }, CancellationToken.None);

        Assert.Equal(AppUpdateState.Updated, current.State);
        Assert.Equal(new Version(3, 0), current.InstalledVersion);
        Assert.Equal(2048, current.DownloadSizeBytes);
    }

    private VersionChecker CreateChecker()
    {
        var logService = new LogService(host.Paths);
        return new VersionChecker(host.Paths, host.Configuration, new FtpService(host.Configuration), logService);
    }
}

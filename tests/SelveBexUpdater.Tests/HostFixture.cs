using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using DrariRio.Application;
using DrariRio.Configuration;
using Xunit;

namespace SelveBexUpdater.Tests;

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
}

/// <summary>
/// What the tests share: vsftpd on 127.0.0.1 serving a folder that the tests lay out, a scratch working folder
/// (AppPaths installs under ./SelveBex), a desktop folder of their own, and windir pointing at stubs/.
/// /usr/share/SelveBex (AppPaths.DataRoot under Mono) is removed at the end when the tests made it.
/// </summary>
public sealed class HostFixture : IDisposable
{
    private readonly Process server;
    private readonly bool dataRootExisted;

    public HostFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "selvebex-tests-" + Guid.NewGuid().ToString("N"));
        FtpRoot = Path.Combine(Root, "ftp");
        Desktop = Path.Combine(Root, "desktop");
        Directory.CreateDirectory(FtpRoot);
        Directory.CreateDirectory(Path.Combine(Root, "empty"));
        Directory.CreateDirectory(Path.Combine(Root, "work"));
        Environment.CurrentDirectory = Path.Combine(Root, "work");
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
        Environment.SetEnvironmentVariable("windir", Stubs);
        Paths = new AppPaths();
        dataRootExisted = Directory.Exists(Paths.DataRoot);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var conf = Path.Combine(Root, "vsftpd.conf");
        File.WriteAllText(conf, string.Join("\n",
            "listen=YES", "listen_address=127.0.0.1", "listen_port=" + port, "background=NO", "anonymous_enable=YES",
            "local_enable=NO", "anon_root=" + FtpRoot, "no_anon_password=YES", "secure_chroot_dir=" + Path.Combine(Root, "empty"),
            "run_as_launching_user=YES", "seccomp_sandbox=NO", ""));
        server = Process.Start(new ProcessStartInfo("/usr/sbin/vsftpd", conf) { UseShellExecute = false });
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port)) break;
            }
            catch (SocketException) when (attempt < 50)
            {
                Thread.Sleep(100);
            }
        }

        Configuration = new FtpConfiguration { Host = "ftp://127.0.0.1:" + port, Username = "anonymous", Password = "" };
    }

    public static string Stubs => Path.GetFullPath(Path.Combine(SourceFolder(), "..", "..", "stubs"));
    public string Root { get; }
    public string FtpRoot { get; }
    public string Desktop { get; }
    public AppPaths Paths { get; }
    public FtpConfiguration Configuration { get; }

    public void WriteFile(string ftpPath, string text)
    {
        var file = Path.Combine(FtpRoot, ftpPath.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    public void WriteZip(string ftpPath, params string[] namesAndTexts)
    {
        var file = Path.Combine(FtpRoot, ftpPath.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using (var archive = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            for (var i = 0; i < namesAndTexts.Length; i += 2)
            {
                using (var writer = new StreamWriter(archive.CreateEntry(namesAndTexts[i]).Open()))
                    writer.Write(namesAndTexts[i + 1]);
            }
        }
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(Root, true);
        File.Delete(Path.Combine(Stubs, "System32", "calls.log"));
        if (!dataRootExisted && Directory.Exists(Paths.DataRoot)) Directory.Delete(Paths.DataRoot, true);
    }

    private static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;
}

using System.IO;
using System.Linq;
using System.Xml.Linq;
using DrariRio.Application;

namespace DrariRio.Configuration;

public sealed class FtpConfiguration
{
    public string Host { get; set; } = UpdaterDefaults.FtpHost;
    public string BasePath { get; set; } = UpdaterDefaults.FtpBasePath;
    public string Username { get; set; } = UpdaterDefaults.FtpUsername;
    public string Password { get; set; } = UpdaterDefaults.FtpPassword;
    public bool UsePassive { get; set; } = UpdaterDefaults.UsePassive;
    public bool EnableSsl { get; set; } = UpdaterDefaults.EnableSsl;
    public int CheckIntervalMinutes { get; set; } = UpdaterDefaults.CheckIntervalMinutes;
    public bool AutoStartWithWindows { get; set; } = UpdaterDefaults.AutoStartWithWindows;

    public static FtpConfiguration Load(AppPaths paths)
    {
        var configuration = new FtpConfiguration();
        var file = new[] { paths.ConfigFile, paths.UserConfigFile, paths.LegacyConfigFile }.FirstOrDefault(File.Exists);
        if (file is null)
        {
            return configuration;
        }

        var root = XDocument.Load(file).Root!;
        configuration.Host = (string?)root.Element(nameof(Host)) ?? configuration.Host;
        configuration.BasePath = (string?)root.Element(nameof(BasePath)) ?? configuration.BasePath;
        configuration.Username = (string?)root.Element(nameof(Username)) ?? configuration.Username;
        configuration.Password = (string?)root.Element(nameof(Password)) ?? configuration.Password;
        configuration.UsePassive = (bool?)root.Element(nameof(UsePassive)) ?? configuration.UsePassive;
        configuration.EnableSsl = (bool?)root.Element(nameof(EnableSsl)) ?? configuration.EnableSsl;
        configuration.CheckIntervalMinutes = (int?)root.Element(nameof(CheckIntervalMinutes)) ?? configuration.CheckIntervalMinutes;
        configuration.AutoStartWithWindows = (bool?)root.Element(nameof(AutoStartWithWindows)) ?? configuration.AutoStartWithWindows;
        return configuration;
    }

    public string BuildUri(params string[] parts) => BuildAbsoluteUri(BasePath, parts);

    public string BuildAbsoluteUri(string path, params string[] parts)
    {
        var segments = new[] { path }.Concat(parts).Select(part => part.Trim('/')).Where(part => part.Length > 0);
        return Host.TrimEnd('/') + "/" + string.Join("/", segments);
    }
}

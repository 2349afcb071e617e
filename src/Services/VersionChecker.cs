/*
 * Finds, for each application, the installed version and the newest version published on FTP, then
 * sets its state from the comparison. CheckAsync reads version.txt locally, downloads
 * versions.xml, falls back to V-prefixed folder names when that yields nothing, takes the highest
 * version, then fetches its install.xml, a missing download size and an icon. Version text goes
 * through NormalizeVersion so forms like v3 or 2.1b parse as System.Version, and the XML readers
 * accept several alternative field names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DrariRio.Models;
using DrariRio.Application;
using DrariRio.Configuration;

namespace DrariRio.Services;

public sealed class VersionChecker
{
    private readonly AppPaths paths;
    private readonly FtpConfiguration configuration;
    private readonly FtpService ftpService;
    private readonly LogService logService;

    public VersionChecker(AppPaths paths, FtpConfiguration configuration, FtpService ftpService, LogService logService)
    {
        this.paths = paths;
        this.configuration = configuration;
        this.ftpService = ftpService;
        this.logService = logService;
    }

    /// <summary>
    /// Mutates each AppInfo in place and returns the same list. The available version, install info
    /// and error are cleared first so a failing step never leaves an earlier check's results
    /// behind. Cancellation is checked outside the try block, so it ends the whole run instead of
    /// marking one app failed.
    /// </summary>
    public async Task<IList<AppInfo>> CheckAsync(IList<AppInfo> applications, CancellationToken cancellationToken)
    {
        foreach (var app in applications)
        {
            cancellationToken.ThrowIfCancellationRequested();
            app.InstalledVersion = ReadInstalledVersion(app);
            app.ExistsLocally = paths.ApplicationExists(app.Id);
            app.AvailableVersion = null;
            app.InstallInfo = null;
            app.LastError = null;

            try
            {
                var versionsXmlUri = BuildAppUri(app, "versions.xml");
                var xml = await ftpService.DownloadTextAsync(versionsXmlUri, cancellationToken);
                var versions = ParseVersions(xml).ToList();
                if (versions.Count == 0)
                {
                    versions = await LoadVersionsFromFoldersAsync(app, cancellationToken);
                }

                // Highest Version wins; OrderByDescending is stable, so among equal numbers the
                // first listed entry is kept.
                var latest = versions
                    .OrderByDescending(v => v.Number)
                    .FirstOrDefault();

                app.AvailableVersion = latest;
                if (latest is not null)
                {
                    if (string.IsNullOrWhiteSpace(latest.ZipFile))
                    {
                        latest.ZipFile = "app.zip";
                    }

                    // Once a version is found its install.xml must exist: a missing file throws a
                    // WebException that the first catch rejects because AvailableVersion is
                    // already set, so the app becomes Failed.
                    var installXmlUri = BuildAppUri(app, latest.Folder!, "install.xml");
                    var installXml = await ftpService.DownloadTextAsync(installXmlUri, cancellationToken);
                    app.InstallInfo = ParseInstallInfo(installXml);
                    if (!string.IsNullOrWhiteSpace(app.InstallInfo.ZipFile))
                    {
                        latest.ZipFile = app.InstallInfo.ZipFile;
                    }

                    // A size of 0 means versions.xml gave none or ParseSize could not read it, so
                    // the server is asked for the chosen archive's size.
                    if (latest.SizeBytes <= 0)
                    {
                        latest.SizeBytes = await ftpService.GetFileSizeAsync(BuildAppUri(app, latest.Folder!, latest.ZipFile!));
                    }

                    app.IconLocalPath = await TryDownloadIconAsync(app, latest, cancellationToken);
                }

                app.State = GetState(app);

                logService.Info($"{app.DisplayName}: pasta local={(app.ExistsLocally ? paths.GetApplicationPath(app.Id) : "não existe")}; versão instalada={(app.InstalledVersion?.ToString() ?? "sem version.txt")}; versão disponível={(app.AvailableVersion?.Number?.ToString() ?? "sem versão")}; estado={app.State}");
            }
            catch (WebException exception) when (IsFtpFileUnavailable(exception) && app.AvailableVersion is null)
            {
                // Reached only when the server answers 550 for versions.xml itself; the state then
                // follows the local folder instead of Failed.
                app.State = app.ExistsLocally ? AppUpdateState.Installed : AppUpdateState.NotInstalled;
                app.LastError = "Sem versions.xml no FTP";
                logService.Info($"{app.DisplayName}: sem versions.xml no FTP; aplicação ignorada nesta verificação.");
            }
            catch (Exception exception)
            {
                // Any other error, such as malformed XML, marks only this app Failed and the loop
                // moves on to the next one.
                app.State = AppUpdateState.Failed;
                app.LastError = exception.Message;
                logService.Error("Falha ao verificar " + app.DisplayName, exception);
            }
        }

        return applications;
    }

    /// <summary>
    /// ActionNotTakenFileUnavailable is FTP reply 550, sent when the requested file is missing or
    /// inaccessible.
    /// </summary>
    private static bool IsFtpFileUnavailable(WebException exception)
    {
        return exception.Response is FtpWebResponse ftpResponse &&
               ftpResponse.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable;
    }

    /// <summary>
    /// Without FtpPath the app id is prepended and the parts resolved against the configured base;
    /// otherwise the parts are appended to the app's absolute FtpPath.
    /// </summary>
    private string BuildAppUri(AppInfo app, params string[] parts)
    {
        return string.IsNullOrWhiteSpace(app.FtpPath)
            ? configuration.BuildUri(new[] { app.Id }.Concat(parts).ToArray())
            : configuration.BuildAbsoluteUri(app.FtpPath, parts);
    }

    /// <summary>
    /// Reads the trimmed text of version.txt without NormalizeVersion, so a missing file or text
    /// such as 3 with no minor part gives null, which GetState treats as not installed.
    /// </summary>
    public static Version? ReadInstalledVersion(AppPaths paths, AppInfo app)
    {
        var file = Path.Combine(paths.GetApplicationPath(app.Id), "version.txt");
        if (!File.Exists(file))
        {
            return null;
        }

        return Version.TryParse(File.ReadAllText(file).Trim(), out var version) ? version : null;
    }

    private Version? ReadInstalledVersion(AppInfo app) => ReadInstalledVersion(paths, app);

    /// <summary>
    /// Example: installed 1.2 and available 1.10 give UpdateAvailable, since Version compares each
    /// part numerically; an equal or older available version gives Updated, and with nothing
    /// installed any found version counts as an update.
    /// </summary>
    private static AppUpdateState GetState(AppInfo app)
    {
        if (app.InstalledVersion is null)
        {
            return app.AvailableVersion is null ? AppUpdateState.NotInstalled : AppUpdateState.UpdateAvailable;
        }

        if (app.AvailableVersion?.Number is null)
        {
            return AppUpdateState.Installed;
        }

        return app.AvailableVersion.Number > app.InstalledVersion
            ? AppUpdateState.UpdateAvailable
            : AppUpdateState.Updated;
    }

    /// <summary>
    /// Takes version elements at any depth and drops those whose number failed to parse.
    /// </summary>
    private static IEnumerable<VersionInfo> ParseVersions(string xml)
    {
        var document = XDocument.Parse(xml);
        return document
            .Descendants()
            .Where(e => e.Name.LocalName.Equals("version", StringComparison.OrdinalIgnoreCase))
            .Select(ToVersionInfo)
            .Where(v => v.Number is not null)
            .ToList();
    }

    /// <summary>
    /// Each listed folder starting with V that parses as a version becomes an entry with app.zip
    /// and app.png. Example: /base/app/V2.0b/ gives folder V2.0b and version 2.0.2. Listing errors
    /// are logged and yield an empty list.
    /// </summary>
    private async Task<List<VersionInfo>> LoadVersionsFromFoldersAsync(AppInfo app, CancellationToken cancellationToken)
    {
        var versions = new List<VersionInfo>();
        try
        {
            var rootUri = string.IsNullOrWhiteSpace(app.FtpPath)
                ? configuration.BuildUri(app.Id)
                : configuration.BuildAbsoluteUri(app.FtpPath);
            var folders = await ftpService.ListDirectoryAsync(rootUri, cancellationToken);
            foreach (var folder in folders.Select(NormalizeFtpName).Where(f => f.StartsWith("V", StringComparison.OrdinalIgnoreCase)))
            {
                if (Version.TryParse(NormalizeVersion(folder), out var version))
                {
                    versions.Add(new VersionInfo
                    {
                        Number = version,
                        Folder = folder,
                        ZipFile = "app.zip",
                        IconFile = "app.png"
                    });
                }
            }

            if (versions.Count > 0)
            {
                logService.Info($"{app.DisplayName}: versions.xml sem versoes validas; versoes inferidas pelas pastas FTP.");
            }
        }
        catch (Exception exception)
        {
            logService.Error("Nao foi possivel listar pastas de versao para " + app.DisplayName, exception);
        }

        return versions;
    }

    /// <summary>
    /// The number comes from a number, version or name field, else the folder, else the element's
    /// text; a missing folder becomes V plus the normalized number, so number 1.5 alone points at
    /// V1.5. Unreadable sizes and dates give 0 or null.
    /// </summary>
    private static VersionInfo ToVersionInfo(XElement element)
    {
        var numberText = Read(element, "number", "version", "name");
        var folder = Read(element, "folder", "path", "directory");
        if (string.IsNullOrWhiteSpace(numberText))
        {
            numberText = !string.IsNullOrWhiteSpace(folder) ? folder : element.Value;
        }

        // A failed parse leaves number null, and ParseVersions then drops the entry.
        Version.TryParse(NormalizeVersion(numberText), out var number);
        return new VersionInfo
        {
            Number = number,
            Folder = string.IsNullOrWhiteSpace(folder) ? $"V{NormalizeVersion(numberText)}" : folder,
            ZipFile = Read(element, "zip", "zipFile", "file") ?? "app.zip",
            IconFile = Read(element, "icon", "iconFile", "image", "imageFile", "png") ?? "app.png",
            SizeBytes = ParseSize(Read(element, "size", "downloadSize", "bytes")),
            RequiredSpaceBytes = ParseSize(Read(element, "requiredSpace", "space", "requiredSpaceBytes")),
            ReleaseDate = ParseDate(Read(element, "releaseDate", "date")),
            SortOrder = ParseInt(Read(element, "sortOrder", "order", "position"), 0)
        };
    }

    private static InstallInfo ParseInstallInfo(string xml)
    {
        var document = XDocument.Parse(xml);
        var root = document.Root;
        var result = new InstallInfo
        {
            ZipFile = Read(root, "zip", "zipFile", "file"),
            TargetFolder = Read(root, "targetFolder", "installPath"),
            ExecutablePath = Read(root, "executable", "mainExe", "shortcutTarget"),
            CreateDesktopShortcut = ParseBool(Read(root, "createDesktopShortcut", "desktopShortcut"), true),
            CreateStartMenuShortcut = ParseBool(Read(root, "createStartMenuShortcut", "startMenuShortcut"), true),
            ServiceName = Read(root, "serviceName", "windowsService"),
            IisSiteName = Read(root, "iisSite", "siteName"),
            IisAppPoolName = Read(root, "iisAppPool", "appPoolName"),
            RequiredSpaceBytes = ParseSize(Read(root, "requiredSpace", "space", "requiredSpaceBytes"))
        };

        // Every preserve or path element anywhere adds one path, read from a path or value
        // attribute or child, else from its text; blank values are skipped.
        foreach (var element in root?.Descendants().Where(e =>
                     e.Name.LocalName.Equals("preserve", StringComparison.OrdinalIgnoreCase) ||
                     e.Name.LocalName.Equals("path", StringComparison.OrdinalIgnoreCase)) ?? Enumerable.Empty<XElement>())
        {
            var value = Read(element, "path", "value");
            if (string.IsNullOrWhiteSpace(value))
            {
                value = element.Value;
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                result.PreservePaths.Add(value.Trim());
            }
        }

        return result;
    }

    /// <summary>
    /// For each name in priority order an attribute beats a child element, matched on local name
    /// ignoring case and namespace; the first match returns, and a child's Value includes all its
    /// nested text.
    /// </summary>
    private static string? Read(XElement? element, params string[] names)
    {
        if (element is null)
        {
            return null;
        }

        foreach (var name in names)
        {
            var attribute = element.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (attribute is not null)
            {
                return attribute.Value;
            }

            var child = element.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (child is not null)
            {
                return child.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Example: v1.2 and V1.2 both give 1.2.
    /// </summary>
    private static string? CleanVersion(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().TrimStart('v', 'V');

    /// <summary>
    /// Tries the version's icon, then app.png, then icon.png, skipping blanks and case-insensitive
    /// duplicates. The first download that succeeds is saved as Icons\{id}_{version}{extension}
    /// under the configuration directory; any failure moves to the next candidate, and null means
    /// none worked.
    /// </summary>
    private async Task<string?> TryDownloadIconAsync(AppInfo app, VersionInfo version, CancellationToken cancellationToken)
    {
        if (version is null || string.IsNullOrWhiteSpace(version.Folder))
        {
            return null;
        }

        foreach (var iconFile in new[]
                 {
                     version.IconFile,
                     "app.png",
                     "icon.png"
                 }.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var directory = Path.Combine(paths.ConfigDirectory, "Icons");
                Directory.CreateDirectory(directory);
                var destination = Path.Combine(directory, $"{app.Id}_{version.Number}{Path.GetExtension(iconFile!)}");
                await ftpService.DownloadFileAsync(
                    BuildAppUri(app, version.Folder!, iconFile!),
                    destination,
                    0,
                    null,
                    cancellationToken);
                return destination;
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Listings may hold full paths or trailing slashes, so only the last segment is kept; blank
    /// input gives an empty name that the V filter drops.
    /// </summary>
    private static string NormalizeFtpName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim().TrimEnd('/');
        var slashIndex = Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf('\\'));
        return slashIndex >= 0 && slashIndex < trimmed.Length - 1 ? trimmed.Substring(slashIndex + 1) : trimmed;
    }

    /// <summary>
    /// Example: v7 becomes 7 and then 7.0, because Version.TryParse needs at least a major and a
    /// minor part.
    /// </summary>
    private static string? NormalizeVersion(string? value)
    {
        var cleaned = CleanVersion(value);
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            return null;
        }

        cleaned = NormalizeAlphanumericVersion(cleaned);
        return cleaned.IndexOf('.') < 0 && cleaned.All(char.IsDigit) ? cleaned + ".0" : cleaned;
    }

    /// <summary>
    /// Keeps each dot-separated segment's leading digits and turns any trailing suffix into an
    /// extra part, dropping segments that do not start with a digit and keeping at most four parts,
    /// as Version allows. Example: 1.2rc gives 1.2.471. With no numeric part the input is returned
    /// unchanged and later fails to parse.
    /// </summary>
    private static string NormalizeAlphanumericVersion(string value)
    {
        var segments = value.Split('.');
        var numeric = new List<string>();
        foreach (var segment in segments)
        {
            var number = new string(segment.TakeWhile(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(number))
            {
                continue;
            }

            numeric.Add(number);
            var suffix = segment.Substring(number.Length);
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                numeric.Add(SuffixToNumber(suffix).ToString(CultureInfo.InvariantCulture));
            }
        }

        return numeric.Count == 0 ? value : string.Join(".", numeric.Take(4).ToArray());
    }

    /// <summary>
    /// Letters act as base-26 digits with A as 1, so b gives 2 and aa gives 27; a suffix without
    /// letters, such as -1, still gives 1.
    /// </summary>
    private static int SuffixToNumber(string suffix)
    {
        var result = 0;
        foreach (var c in suffix.Where(char.IsLetter))
        {
            result = (result * 26) + (char.ToUpperInvariant(c) - 'A' + 1);
        }

        return Math.Max(1, result);
    }

    private static DateTime? ParseDate(string? value)
    {
        return DateTime.TryParse(value, out var date) ? date : null;
    }

    private static bool ParseBool(string? value, bool fallback)
    {
        return bool.TryParse(value, out var result) ? result : fallback;
    }

    private static int ParseInt(string? value, int fallback)
    {
        return int.TryParse(value, out var result) ? result : fallback;
    }

    /// <summary>
    /// Reads a number with an optional KB, MB or GB unit as binary multiples, checked in that order
    /// from GB down, and treats a comma as a decimal point. Example: 1,5 MB gives 1.5 × 1024 × 1024
    /// = 1572864 bytes. Any other unit means plain bytes, fractions are truncated, and unreadable
    /// text gives 0.
    /// </summary>
    public static long ParseSize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        value = value.Trim().Replace(",", ".");
        var unit = new string(value.Where(char.IsLetter).ToArray()).ToUpperInvariant();
        var number = new string(value.Where(c => char.IsDigit(c) || c == '.').ToArray());
        if (!double.TryParse(number, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
        {
            return 0;
        }

        return unit switch
        {
            var u when u.Contains("GB") => (long)(parsed * 1024 * 1024 * 1024),
            var u when u.Contains("MB") => (long)(parsed * 1024 * 1024),
            var u when u.Contains("KB") => (long)(parsed * 1024),
            _ => (long)parsed
        };
    }

}

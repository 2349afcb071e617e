/*
 * Installs or updates one application from a zip package on FTP. If the application is already
 * installed, it first backs it up, and it stops the IIS/service host when the application is
 * flagged for that. The package is then downloaded and extracted into a timestamped temp folder
 * and copied over the application folder, keeping any configured paths from the previous version;
 * files already there that the package lacks are left alone. Afterwards it writes version.txt,
 * grants user read/execute rights and creates shortcuts. On failure the state becomes Failed and
 * any backup is restored before rethrowing, while the finally block restarts IIS applications and
 * deletes both temp folders.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using DrariRio.Application;
using DrariRio.Configuration;
using DrariRio.Models;

namespace DrariRio.Services
{
    public sealed class InstallerService
    {
        private readonly AppPaths paths;
        private readonly FtpConfiguration configuration;
        private readonly FtpService ftpService;
        private readonly BackupService backupService;
        private readonly IisServiceManager iisServiceManager;
        private readonly ShortcutService shortcutService;
        private readonly PermissionService permissionService;
        private readonly LogService logService;

        public InstallerService(AppPaths paths, FtpConfiguration configuration, FtpService ftpService, BackupService backupService, IisServiceManager iisServiceManager, ShortcutService shortcutService, PermissionService permissionService, LogService logService)
        {
            this.paths = paths;
            this.configuration = configuration;
            this.ftpService = ftpService;
            this.backupService = backupService;
            this.iisServiceManager = iisServiceManager;
            this.shortcutService = shortcutService;
            this.permissionService = permissionService;
            this.logService = logService;
        }

        /// <summary>
        /// appIndex is the zero-based position in the batch and totalApps its size; both feed only
        /// the overall progress figure. A missing AvailableVersion throws before any state, backup
        /// or folder is touched.
        /// </summary>
        public async Task InstallOrUpdateAsync(AppInfo app, int appIndex, int totalApps, IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
        {
            if (app.AvailableVersion == null) throw new InvalidOperationException("Não existe versão disponível para " + app.DisplayName);
            // Stays empty for a fresh install or when a failure happens before the backup, and the
            // catch block then skips the rollback.
            string backupZip = string.Empty;
            var appPath = paths.GetApplicationPath(app.Id);
            // Decided before anything is created here, because Directory.CreateDirectory(appPath)
            // further down would make every later check report an existing install.
            bool isUpdate = paths.ApplicationExists(app.Id);
            // Both temp folders carry the app Id and a seconds-resolution timestamp, and the
            // finally block deletes them whatever the outcome.
            string tempPath = Path.Combine(paths.Temp, app.Id + "_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            string preservedPath = Path.Combine(paths.Temp, app.Id + "_preserve_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            var zipFile = app.AvailableVersion.ZipFile ?? "app.zip";
            // Named by Id and version, e.g. Id "crm" and version 12 give crm_12.zip in the
            // downloads folder; this method does not delete it.
            var downloadPath = Path.Combine(paths.Downloads, app.Id + "_" + app.AvailableVersion.Number + ".zip");
            long expectedBytes = app.AvailableVersion.SizeBytes;

            try
            {
                app.State = AppUpdateState.Installing;
                logService.Info((isUpdate ? "Atualização" : "Instalação") + " iniciada: " + app.DisplayName);
                logService.Info("Pasta local de destino: " + appPath);
                logService.Info("Pasta FTP da aplicação: " + (string.IsNullOrWhiteSpace(app.FtpPath) ? app.Id : app.FtpPath));
                Report(progress, app, isUpdate ? "A preparar atualização" : "A preparar instalação", appIndex, totalApps, 0, 0, expectedBytes);
                if (isUpdate)
                {
                    backupZip = backupService.CreateBackup(app);
                }
                else
                {
                    logService.Info(app.DisplayName + " não existe localmente; será instalada de novo.");
                }
                // Stopped before any file is overwritten. If stopping throws, the catch still runs
                // and the finally block still tries to start it again.
                if (app.IsIisApplication) await iisServiceManager.StopAsync(app);

                Directory.CreateDirectory(paths.Downloads);
                Directory.CreateDirectory(tempPath);

                var downloadUri = BuildAppUri(app, app.AvailableVersion.Folder, zipFile);
                logService.Info("A descarregar " + app.DisplayName + " de " + downloadUri);
                logService.Info("Destino do download: " + downloadPath);
                await ftpService.DownloadFileAsync(downloadUri, downloadPath, expectedBytes, new Progress<long>(bytes =>
                {
                    // Example: expectedBytes 2000 and 500 bytes received give 25; a size of 0 or
                    // less reports 0 rather than dividing by zero, and the value is capped at 100.
                    int percent = expectedBytes <= 0 ? 0 : (int)Math.Min(100, bytes * 100 / expectedBytes);
                    Report(progress, app, "A descarregar " + zipFile, appIndex, totalApps, percent, bytes, expectedBytes);
                }), cancellationToken);

                Report(progress, app, "A descompactar", appIndex, totalApps, 100, expectedBytes, expectedBytes);
                // Extracting into the fresh temp folder rather than appPath means the application
                // folder is only written once the whole package has unpacked.
                ZipFile.ExtractToDirectory(downloadPath, tempPath);
                logService.Info("ZIP descompactado para: " + tempPath);

                Directory.CreateDirectory(appPath);
                Directory.CreateDirectory(paths.GetBackupsPath(app.Id));
                // Order matters: configured paths are copied out of the old install before the
                // package overwrites them, then copied back afterwards, so preserved files win
                // over packaged ones of the same name.
                PreserveConfiguredPaths(app, appPath, preservedPath);
                CopyDirectory(tempPath, appPath);
                logService.Info("Ficheiros novos copiados/substituídos em: " + appPath);
                logService.Info("Ficheiros existentes que não vieram no pacote foram mantidos.");
                RestorePreservedPaths(app, preservedPath, appPath);

                File.WriteAllText(Path.Combine(appPath, "version.txt"), app.AvailableVersion.Number.ToString());
                // PermissionService catches and logs its own errors, so a permission failure does
                // not trigger the rollback below.
                permissionService.GrantApplicationReadAndExecuteAccess(appPath);
                shortcutService.CreateShortcuts(app, appPath);
                app.InstalledVersion = app.AvailableVersion.Number;
                app.ExistsLocally = true;
                app.State = AppUpdateState.Updated;
                logService.Info(app.DisplayName + (isUpdate ? " atualizado" : " instalado") + " para " + app.AvailableVersion.Number);
                Report(progress, app, "Atualizado", appIndex, totalApps, 100, expectedBytes, expectedBytes);
            }
            catch
            {
                app.State = AppUpdateState.Failed;
                logService.Error((isUpdate ? "Atualização" : "Instalação") + " falhou para " + app.DisplayName + ". A iniciar rollback se existir backup.", null);
                // Restores the backup only when one was taken; the bare throw keeps the original
                // exception for UpdateService to record.
                if (!string.IsNullOrWhiteSpace(backupZip)) backupService.Restore(app, backupZip);
                throw;
            }
            finally
            {
                if (app.IsIisApplication)
                {
                    try
                    {
                        // Errors from restarting are logged and swallowed so they neither hide the
                        // original exception nor fail an otherwise successful install.
                        await iisServiceManager.StartAsync(app);
                    }
                    catch (Exception startError)
                    {
                        logService.Error("Falha ao reiniciar IIS/serviço para " + app.DisplayName, startError);
                    }
                }
                if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true);
                if (Directory.Exists(preservedPath)) Directory.Delete(preservedPath, true);
            }
        }

        /// <summary>
        /// Without FtpPath, the app Id becomes the first segment under the configured root, e.g. Id
        /// "crm", folder "v12" and "app.zip" give segments crm/v12/app.zip; with FtpPath, the parts
        /// are appended to that path instead.
        /// </summary>
        private string BuildAppUri(AppInfo app, params string[] parts)
        {
            if (string.IsNullOrWhiteSpace(app.FtpPath)) return configuration.BuildUri(new[] { app.Id }.Concat(parts).ToArray());
            return configuration.BuildAbsoluteUri(app.FtpPath, parts);
        }

        /// <summary>
        /// Mirrors the source tree into target by swapping the source prefix for target in each
        /// path. Existing files are overwritten and files only in target are kept, and the first
        /// loop also recreates empty folders.
        /// </summary>
        private static void CopyDirectory(string source, string target)
        {
            foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(directory.Replace(source, target));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var destination = file.Replace(source, target);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(file, destination, true);
            }
        }

        /// <summary>
        /// Returns early when nothing is configured or the app folder is absent, as on a first
        /// install. Each entry is copied, file or folder, to the same relative place under
        /// preservedPath; entries not found are only logged.
        /// </summary>
        private void PreserveConfiguredPaths(AppInfo app, string appPath, string preservedPath)
        {
            if (app.InstallInfo == null || app.InstallInfo.PreservePaths.Count == 0 || !Directory.Exists(appPath)) return;
            foreach (string configuredPath in app.InstallInfo.PreservePaths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                string relativePath = NormalizeRelativePath(configuredPath);
                string source = Path.Combine(appPath, relativePath);
                string destination = Path.Combine(preservedPath, relativePath);
                if (File.Exists(source))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(source, destination, true);
                    logService.Info("Config preservado: " + relativePath);
                }
                else if (Directory.Exists(source))
                {
                    CopyDirectory(source, destination);
                    logService.Info("Pasta preservada: " + relativePath);
                }
                else
                {
                    logService.Info("Config a preservar não encontrado na versão anterior: " + relativePath);
                }
            }
        }

        private void RestorePreservedPaths(AppInfo app, string preservedPath, string appPath)
        {
            // A missing preserved folder means nothing was saved, so there is nothing to copy
            // back.
            if (!Directory.Exists(preservedPath)) return;
            CopyDirectory(preservedPath, appPath);
            logService.Info("Configs preservadas restauradas para " + app.DisplayName + ".");
        }

        private static string NormalizeRelativePath(string value)
        {
            // Leading slashes are stripped so Path.Combine treats the value as relative rather
            // than rooted, e.g. " /config/app.json " becomes config\app.json on Windows.
            return value.Trim().TrimStart('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        }

        private static void Report(IProgress<UpdateProgress> progress, AppInfo app, string message, int appIndex, int totalApps, int filePercent, long bytes, long totalBytes)
        {
            // Each app takes an equal share of 100, e.g. appIndex 1 of 4 with the file at 50%
            // gives 25 + 12.5 = 37 after truncation.
            int overallPercent = totalApps <= 0 ? 0 : Math.Min(100, (int)(((double)appIndex / totalApps) * 100 + ((double)filePercent / totalApps)));
            if (progress == null) return;
            progress.Report(new UpdateProgress { AppId = app.Id, Message = message, FilePercent = filePercent, OverallPercent = overallPercent, BytesDownloaded = bytes, TotalBytes = totalBytes });
        }
    }
}

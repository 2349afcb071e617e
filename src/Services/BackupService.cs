using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DrariRio.Application;
using DrariRio.Models;

namespace DrariRio.Services
{
    public sealed class BackupService
    {
        private readonly AppPaths paths;
        private readonly LogService logService;

        public BackupService(AppPaths paths, LogService logService)
        {
            this.paths = paths;
            this.logService = logService;
        }

        public string CreateBackup(AppInfo app)
        {
            var appPath = paths.GetApplicationPath(app.Id);
            var backupsPath = paths.GetBackupsPath(app.Id);
            Directory.CreateDirectory(backupsPath);
            var backupZip = Path.Combine(backupsPath, app.Id + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip");
            using (var archive = ZipFile.Open(backupZip, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.GetFiles(appPath, "*", SearchOption.AllDirectories)
                             .Where(f => !f.StartsWith(backupsPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                {
                    archive.CreateEntryFromFile(file, file.Substring(appPath.Length + 1));
                }
            }

            logService.Info("Backup criado: " + backupZip);
            return backupZip;
        }

        public void Restore(AppInfo app, string backupZip)
        {
            var appPath = paths.GetApplicationPath(app.Id);
            foreach (var directory in Directory.GetDirectories(appPath)
                         .Where(d => !Path.GetFileName(d).Equals("Backups", StringComparison.OrdinalIgnoreCase)))
            {
                Directory.Delete(directory, true);
            }

            foreach (var file in Directory.GetFiles(appPath))
            {
                File.Delete(file);
            }

            ZipFile.ExtractToDirectory(backupZip, appPath);
            logService.Info("Rollback concluído para " + app.DisplayName + " a partir de " + backupZip);
        }
    }
}

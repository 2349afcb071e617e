using System;
using System.IO;
using DrariRio.Models;

namespace DrariRio.Services
{
    public sealed class ShortcutService
    {
        private readonly LogService logService;

        public ShortcutService(LogService logService)
        {
            this.logService = logService;
        }

        public void CreateShortcuts(AppInfo app, string appPath)
        {
            var info = app.InstallInfo;
            if (info == null || string.IsNullOrWhiteSpace(info.ExecutablePath)) return;
            var target = Path.GetFullPath(Path.Combine(appPath, info.ExecutablePath.Trim().TrimStart('\\', '/')));
            if (info.CreateDesktopShortcut) CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), app, target);
            if (info.CreateStartMenuShortcut) CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SelveBex"), app, target);
        }

        private void CreateShortcut(string folder, AppInfo app, string target)
        {
            if (!Path.IsPathRooted(folder)) return;
            Directory.CreateDirectory(folder);
            var shortcut = Path.Combine(folder, app.DisplayName + ".url");
            File.WriteAllText(shortcut, "[InternetShortcut]" + Environment.NewLine + "URL=" + new Uri(target).AbsoluteUri + Environment.NewLine);
            logService.Info("Atalho criado: " + shortcut);
        }
    }
}

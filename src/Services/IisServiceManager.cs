using System;
using System.Diagnostics;
using System.Threading.Tasks;
using DrariRio.Models;

namespace DrariRio.Services
{
    public sealed class IisServiceManager
    {
        private const string AppCmd = @"%windir%\System32\inetsrv\appcmd.exe";
        private const string ServiceControl = @"%windir%\System32\sc.exe";
        private readonly LogService logService;

        public IisServiceManager(LogService logService)
        {
            this.logService = logService;
        }

        public async Task StopAsync(AppInfo app)
        {
            var info = app.InstallInfo;
            if (info == null) return;
            if (!string.IsNullOrWhiteSpace(info.IisAppPoolName)) await RunAsync(AppCmd, "stop apppool /apppool.name:\"" + info.IisAppPoolName + "\"");
            if (!string.IsNullOrWhiteSpace(info.IisSiteName)) await RunAsync(AppCmd, "stop site /site.name:\"" + info.IisSiteName + "\"");
            if (!string.IsNullOrWhiteSpace(info.ServiceName)) await RunAsync(ServiceControl, "stop \"" + info.ServiceName + "\"");
        }

        public async Task StartAsync(AppInfo app)
        {
            var info = app.InstallInfo;
            if (info == null) return;
            if (!string.IsNullOrWhiteSpace(info.ServiceName)) await RunAsync(ServiceControl, "start \"" + info.ServiceName + "\"");
            if (!string.IsNullOrWhiteSpace(info.IisSiteName)) await RunAsync(AppCmd, "start site /site.name:\"" + info.IisSiteName + "\"");
            if (!string.IsNullOrWhiteSpace(info.IisAppPoolName)) await RunAsync(AppCmd, "start apppool /apppool.name:\"" + info.IisAppPoolName + "\"");
        }

        private async Task RunAsync(string command, string arguments)
        {
            var fileName = Environment.ExpandEnvironmentVariables(command);
            logService.Info("A executar: " + fileName + " " + arguments);
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(startInfo))
            {
                await Task.Run(() => process.WaitForExit());
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("O comando terminou com código " + process.ExitCode + ": " + fileName + " " + arguments);
            }
        }
    }
}

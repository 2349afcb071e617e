/*
 * Runs InstallerService over a snapshot of the given applications, one at a time in list order,
 * after logging each one's local and version state. Passing the index and count lets progress span
 * the whole batch. A failure in one application is recorded in its LastError and the loop moves
 * on, while cancellation ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrariRio.Models;

namespace DrariRio.Services
{
    public sealed class UpdateService
    {
        private readonly InstallerService installerService;
        private readonly LogService logService;

        public UpdateService(InstallerService installerService, LogService logService)
        {
            this.installerService = installerService;
            this.logService = logService;
        }

        public async Task UpdateSelectedAsync(IList<AppInfo> applications, IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
        {
            // A copy, so changes to the caller's list during the awaits do not affect the loop.
            var selected = applications.ToList();
            logService.Info("Atualizar selecionados chamado. Total selecionado: " + selected.Count);
            foreach (var selectedApp in selected)
                logService.Info("Selecionado: " + selectedApp.DisplayName + " | pasta local existe=" + selectedApp.ExistsLocally + " | versão instalada=" + (selectedApp.InstalledVersion == null ? "-" : selectedApp.InstalledVersion.ToString()) + " | versão disponível=" + (selectedApp.AvailableVersion == null ? "-" : selectedApp.AvailableVersion.Number.ToString()));
            for (int i = 0; i < selected.Count; i++)
            {
                // Checked only between applications; an install already running relies on the
                // token passed into it.
                cancellationToken.ThrowIfCancellationRequested();
                var app = selected[i];
                try
                {
                    await installerService.InstallOrUpdateAsync(app, i, selected.Count, progress, cancellationToken);
                    logService.Info("Processo concluído para " + app.DisplayName + " com estado " + app.State);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter leaves exceptions uncaught once cancellation is requested, so
                    // they end the batch; any other error is stored on the app and the next one
                    // starts.
                    app.LastError = ex.Message;
                    logService.Error("Falha ao atualizar " + app.DisplayName, ex);
                }
            }
        }
    }
}

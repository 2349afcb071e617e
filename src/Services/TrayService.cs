/*
 * Puts an icon in the notification area. Its context menu items call the handlers supplied by the
 * caller, and a double-click on the icon runs the same handler as "open updater". The icon is
 * shown as soon as the service is constructed, and Dispose hides it before releasing it.
 */
using System;
using System.Windows.Forms;
using DrariRio.Application;

namespace DrariRio.Services
{
    public sealed class TrayService : IDisposable
    {
        private readonly NotifyIcon notifyIcon;

        /// <summary>
        /// Each handler is wired once here and cannot be replaced later; a null handler gives a
        /// menu item that does nothing.
        /// </summary>
        public TrayService(EventHandler openUpdater, EventHandler checkUpdates, EventHandler updateSelected, EventHandler viewLogs, EventHandler exit)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Abrir updater", null, openUpdater);
            menu.Items.Add("Verificar atualizações", null, checkUpdates);
            menu.Items.Add("Atualizar selecionados", null, updateSelected);
            menu.Items.Add("Ver logs", null, viewLogs);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Sair", null, exit);

            notifyIcon = new NotifyIcon
            {
                Text = "SelveBex Updater",
                Icon = AppIcon.Load(),
                ContextMenuStrip = menu,
                Visible = true
            };
            notifyIcon.DoubleClick += openUpdater;
        }

        public void ShowNotification(string title, string text)
        {
            notifyIcon.BalloonTipTitle = title;
            notifyIcon.BalloonTipText = text;
            notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            // The timeout is in milliseconds, and Windows may apply its own display time instead.
            notifyIcon.ShowBalloonTip(6000);
        }

        public void Dispose()
        {
            notifyIcon.Visible = false;
            // Hiding first removes the icon from the notification area at once instead of leaving
            // it until the pointer passes over it.
            notifyIcon.Dispose();
        }
    }
}

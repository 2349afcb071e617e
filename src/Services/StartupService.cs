/*
 * Registers the running executable to start at user sign-in through a value under the current
 * user's Run key, and reports whether that value is present.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DrariRio.Services
{
    public sealed class StartupService
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "SelveBex Updater";
        public void Enable()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                // Falls back to the Windows Forms executable path when there is no entry assembly;
                // the quotes keep paths with spaces intact.
                string path = entryAssembly == null ? System.Windows.Forms.Application.ExecutablePath : entryAssembly.Location;
                key.SetValue(ValueName, "\"" + path + "\"");
            }
        }
        public bool IsEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
            {
                // Checks only that the value exists, not that it points to this executable; a
                // missing Run key gives false.
                return key?.GetValue(ValueName) != null;
            }
        }
    }
}

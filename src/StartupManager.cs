/*
 * Adds or removes this executable in the current user's Windows Run key so it starts at logon,
 * passing the config file path as its argument.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LinklyTcpRestBridge
{
    internal static class StartupManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "LinklyTcpRestBridge";

        public static bool IsEnabled()
        {
            // Only checks that the value exists, not which executable or config it points at.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                return key != null && key.GetValue(ValueName) != null;
        }

        public static void SetEnabled(bool enabled, string configPath)
        {
            // Creates the Run key when it does not exist.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (!enabled)
                {
                    key.DeleteValue(ValueName, false);
                    return;
                }

                string exe = Application.ExecutablePath;
                // Both paths are quoted so spaces survive, and the config path is made absolute so
                // it does not depend on the startup working directory.
                key.SetValue(ValueName, "\"" + exe + "\" \"" + Path.GetFullPath(configPath) + "\"");
            }
        }
    }
}

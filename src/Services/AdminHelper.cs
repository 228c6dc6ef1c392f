/*
 * Static helpers about process privileges. They check whether the current Windows identity is in
 * the Administrators role, detect a preinstallation environment by probing one registry key, and
 * relaunch the executable through the shell's elevation prompt. Each method catches every
 * exception and reports false instead.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GhostUnpacker.Services
{
    public static class AdminHelper
    {
        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    // Under UAC, a non-elevated administrator returns false here, because the
                    // filtered token lacks the role.
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsWinPE()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT"))
                {
                    // Only the key's existence matters; none of its values are read.
                    return key != null;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool RestartAsAdministrator(string extraArgs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                if (!string.IsNullOrEmpty(extraArgs))
                {
                    psi.Arguments = extraArgs;
                }

                // Starts a separate elevated process and returns true right away while the current
                // process keeps running; a declined prompt throws, and the catch turns that into
                // false.
                Process.Start(psi);
                return true;
            }
            catch
            {
                return false; // Người dùng từ chối UAC hoặc lỗi
            }
        }
    }
}

/*
 * Starts the app on an STA thread: it opts into DPI awareness on OS major version 6 or later, sets
 * Forms rendering defaults, sends unhandled UI-thread exceptions to an error box so the message
 * loop keeps running, and opens the main window with the first command-line argument, if any, as
 * the file to load.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GhostUnpacker.UI;

namespace GhostUnpacker
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // Any failure of the native DPI call is swallowed, so startup never stops at this
            // step.
            try
            {
                // Kích hoạt nhận dạng DPI cao (chống mờ chữ trên màn hình 4K/2.5K)
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    SetProcessDPIAware();
                }
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Xử lý ngoại lệ toàn cục (tránh sập ứng dụng đột ngột)
            Application.ThreadException += (sender, e) =>
            {
                MessageBox.Show("Đã xảy ra lỗi không mong muốn:\n" + e.Exception.Message,
                    "GhostUnpacker Pro - Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // Only the first argument is used and later ones are ignored; null means no argument
            // was given.
            string initialFile = (args != null && args.Length > 0) ? args[0] : null;

            Application.Run(new MainForm(initialFile));
        }
    }
}

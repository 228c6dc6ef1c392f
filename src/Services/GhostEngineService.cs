/*
 * Finds the external Ghost tools and drives them. Detection takes, for each of ghost64.exe,
 * ghost32.exe and GhostExp.exe, the configured path when that file exists, else the file in the
 * tools folder beside the program, else the first folder on PATH that holds it. The Build methods
 * turn option snapshots into the argument strings that the previews show and the runs use, always
 * with the image path quoted. One command-line tool at a time runs as the active process, with its
 * output lines and exit code handed back through callbacks on worker threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace GhostUnpacker.Services
{
    public class GhostEngineService
    {
        /// <summary>
        /// The same instance MainForm holds, so paths written by the settings tab are read by the
        /// next detection.
        /// </summary>
        private readonly AppConfig _config;
        private Process _activeProcess;

        public GhostEngineService(AppConfig config)
        {
            _config = config;
        }

        public string ToolsDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");

        /// <summary>
        /// Full paths found by the last RefreshDetectedBinaries, or null for a tool not found.
        /// </summary>
        public string DetectedGhost64 { get; private set; }
        public string DetectedGhost32 { get; private set; }
        public string DetectedGhostExp { get; private set; }

        public bool IsProcessRunning => _activeProcess != null && !_activeProcess.HasExited;

        public void RefreshDetectedBinaries()
        {
            DetectedGhost64 = DetectBinary(_config.Ghost64Path, "ghost64.exe");
            DetectedGhost32 = DetectBinary(_config.Ghost32Path, "ghost32.exe");
            DetectedGhostExp = DetectBinary(_config.GhostExpPath, "GhostExp.exe");
        }

        private string DetectBinary(string configuredPath, string fileName)
        {
            if (!string.IsNullOrEmpty(configuredPath) && File.Exists(configuredPath)) return configuredPath;

            string inTools = Path.Combine(ToolsDirectory, fileName);
            if (File.Exists(inTools)) return inTools;

            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (string.IsNullOrEmpty(dir)) continue;
                string candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// A 64-bit OS prefers ghost64 and falls back to ghost32; a 32-bit OS can run only ghost32.
        /// </summary>
        public string GetPreferredGhostCliBinary()
        {
            return Environment.Is64BitOperatingSystem ? (DetectedGhost64 ?? DetectedGhost32) : DetectedGhost32;
        }

        /// <summary>
        /// Example: partition mode with image D:\a b.gho, source 1 and target 1:2 gives
        /// -clone,mode=pload,src="D:\a b.gho":1,dst=1:2 -sure -batch -fx.
        /// </summary>
        public string BuildRestoreArguments(RestoreOptions options)
        {
            StringBuilder sb = new StringBuilder();
            if (options.RestoreWholeDisk)
            {
                sb.AppendFormat("-clone,mode=load,src={0},dst={1}", Quote(options.GhoFilePath), options.TargetGhostDisk);
            }
            else
            {
                sb.AppendFormat("-clone,mode=pload,src={0}:{1},dst={2}:{3}", Quote(options.GhoFilePath), options.SourcePartitionIndex, options.TargetGhostDisk, options.TargetGhostPartition);
            }

            if (options.AutoConfirmSure) sb.Append(" -sure");
            if (options.BatchMode) sb.Append(" -batch");
            if (options.ExitOnComplete) sb.Append(" -fx");
            if (options.AutoReboot) sb.Append(" -rb");
            if (options.IgnoreCrc) sb.Append(" -crcignore");
            if (options.DisableNtfsCheck) sb.Append(" -ntil");
            if (options.IgnoreIde) sb.Append(" -noide");
            AppendPassword(sb, options.Password);
            if (!string.IsNullOrEmpty(options.ExtraFlags)) sb.Append(' ').Append(options.ExtraFlags);
            return sb.ToString();
        }

        public string BuildCheckImageArguments(string imagePath, string password)
        {
            StringBuilder sb = new StringBuilder("-chkimg," + Quote(imagePath));
            AppendPassword(sb, password);
            return sb.ToString();
        }

        public string BuildGhostExpOpenArguments(string imagePath, string password, bool ignoreCorrupt)
        {
            StringBuilder sb = new StringBuilder(Quote(imagePath));
            AppendPassword(sb, password);
            if (ignoreCorrupt) sb.Append(" -corrupt");
            return sb.ToString();
        }

        /// <summary>
        /// Image, source partition, inner path (left out when empty, meaning the whole partition)
        /// and destination folder, followed by the same switches as the open form.
        /// </summary>
        public string BuildGhostExpExtractArguments(ExtractOptions options)
        {
            StringBuilder sb = new StringBuilder(Quote(options.GhoFilePath));
            sb.Append(' ').Append(options.SourcePartitionIndex);
            if (!string.IsNullOrEmpty(options.InternalPath)) sb.Append(' ').Append(Quote(options.InternalPath));
            sb.Append(' ').Append(Quote(options.DestinationDir));
            AppendPassword(sb, options.Password);
            if (options.IgnoreCorrupt) sb.Append(" -corrupt");
            return sb.ToString();
        }

        /// <summary>
        /// The script runs from the WinPE stick: it takes ghost64.exe, or ghost32.exe on a 32-bit
        /// WinPE, from the tools\ folder beside itself and reports Ghost's exit code. Percent signs
        /// in the arguments are doubled, since cmd.exe would read them as variables.
        /// </summary>
        public string GenerateWinPeBatchScript(RestoreOptions options)
        {
            string[] lines =
            {
                "@echo off",
                "chcp 65001 >nul",
                "setlocal",
                "set \"GHOST=%~dp0tools\\ghost64.exe\"",
                "if /i \"%PROCESSOR_ARCHITECTURE%\"==\"x86\" set \"GHOST=%~dp0tools\\ghost32.exe\"",
                "if not exist \"%GHOST%\" (",
                "    echo Không tìm thấy %GHOST%",
                "    echo Hãy chép ghost64.exe / ghost32.exe vào thư mục tools\\ cùng cấp với kịch bản này.",
                "    pause",
                "    exit /b 1",
                ")",
                "echo Đang bung ảnh Ghost bằng %GHOST% ...",
                "\"%GHOST%\" " + BuildRestoreArguments(options).Replace("%", "%%"),
                "set \"CODE=%ERRORLEVEL%\"",
                "echo Ghost kết thúc với mã thoát: %CODE%",
                "pause",
                "exit /b %CODE%"
            };
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>
        /// Both callbacks run on worker threads. onExit is called exactly once, after the last
        /// output line; a tool that cannot start reports the error through onOutput and exits with
        /// -1.
        /// </summary>
        public void RunProcessAsync(string exePath, string arguments, bool hideWindow, Action<string> onOutput, Action<int> onExit)
        {
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(exePath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = hideWindow,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) onOutput(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) onOutput(e.Data); };

            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                onOutput("[LỖI] Không thể khởi chạy " + exePath + ": " + ex.Message);
                onExit(-1);
                return;
            }

            _activeProcess = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // WaitForExit without a timeout also waits for both redirected streams to end, so no
            // output line arrives after onExit.
            ThreadPool.QueueUserWorkItem(delegate
            {
                process.WaitForExit();
                onExit(process.ExitCode);
            });
        }

        public void CancelActiveProcess()
        {
            try
            {
                if (IsProcessRunning) _activeProcess.Kill();
            }
            catch (InvalidOperationException) { /* Đã thoát */ }
        }

        /// <summary>
        /// Starts a GUI tool that lives on its own: it is not the active process, its output is not
        /// read, and a start failure throws to the caller.
        /// </summary>
        public void LaunchInteractiveGui(string exePath, string arguments, Action<string> log)
        {
            log("Khởi chạy: \"" + exePath + "\" " + arguments);
            Process.Start(new ProcessStartInfo(exePath, arguments) { UseShellExecute = false });
        }

        private static string Quote(string path)
        {
            return "\"" + (path ?? "") + "\"";
        }

        private static void AppendPassword(StringBuilder sb, string password)
        {
            if (!string.IsNullOrEmpty(password)) sb.Append(" -pwd=").Append(password);
        }
    }
}

// Shared helpers: image files, the stubs folder, config.ini beside the test assembly, reading
// MainForm's private controls, pumping its messages, and waiting on GhostEngineService runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GhostUnpacker.Services;
using GhostUnpacker.UI;
using Xunit;

// MainForm and AppConfig share config.ini beside the test assembly, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GhostUnpacker.Tests
{
    internal static class TestSupport
    {
        public static string StubsDir
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
                return Path.Combine(dir.FullName, "stubs");
            }
        }

        public static string Stub(string name) => Path.Combine(StubsDir, name);

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ghotest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A Ghost header (FE EF 01, version, little-endian timestamp, segment byte) padded with
        /// filler bytes.
        /// </summary>
        public static string WriteImage(string dir, string name, byte version = 7, uint timestamp = 1700000000, byte segment = 0, int filler = 300)
        {
            byte[] data = new byte[16 + filler];
            data[0] = 0xFE; data[1] = 0xEF; data[2] = 0x01; data[3] = version;
            BitConverter.GetBytes(timestamp).CopyTo(data, 4);
            data[8] = segment;
            for (int i = 16; i < data.Length; i++) data[i] = (byte)(i * 7);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Writes config.ini as the program would, with the stand-ins as configured tools.
        /// </summary>
        public static void WriteConfig(string lastGho = null, bool withTools = true)
        {
            new AppConfig
            {
                Ghost64Path = withTools ? Stub("ghost64.exe") : null,
                Ghost32Path = withTools ? Stub("ghost32.exe") : null,
                GhostExpPath = withTools ? Stub("GhostExp.exe") : null,
                LastGhoPath = lastGho
            }.Save();
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void Call(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        public static MainForm OpenForm(string image)
        {
            MainForm form = new MainForm(image);
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static void PumpUntil(Func<bool> done, int timeoutMs = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static Button FindButton(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button b && b.Text == text) return b;
                Button inner = FindButton(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// Answers every message box MainForm opens while it lives: a timer, which keeps ticking
        /// inside the box's modal loop, records the caption and closes the box with answer(caption).
        /// </summary>
        public sealed class DialogAnswerer : IDisposable
        {
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 50 };
            public readonly List<string> Captions = new List<string>();

            public DialogAnswerer(Func<string, DialogResult> answer)
            {
                _timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
                    {
                        Captions.Add(box.Text);
                        box.DialogResult = answer(box.Text);
                    }
                };
                _timer.Start();
            }

            public void Dispose() => _timer.Dispose();
        }

        /// <summary>
        /// Runs a tool through RunProcessAsync and waits for onExit.
        /// </summary>
        public static (List<string> Lines, int Code) Run(GhostEngineService engine, string exe, string arguments)
        {
            List<string> lines = new List<string>();
            int code = int.MinValue;
            using (ManualResetEventSlim exited = new ManualResetEventSlim())
            {
                engine.RunProcessAsync(exe, arguments, true, line => { lock (lines) lines.Add(line); }, c => { code = c; exited.Set(); });
                Assert.True(exited.Wait(30000), "onExit was not called");
            }
            return (lines, code);
        }
    }
}

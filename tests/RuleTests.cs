// The rules the jobs rest on: header inspection and span detection, sizes and MD5, config.ini
// parsing, tool detection, argument building, running tools, and the disk list's order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GhostUnpacker.Models;
using GhostUnpacker.Services;
using GhostUnpacker.UI;
using Xunit;
using static GhostUnpacker.Tests.TestSupport;

namespace GhostUnpacker.Tests
{
    /// <summary>
    /// Checks GhoMetadata.Inspect against images built by WriteImage, whose header holds the FE EF
    /// 01 signature, a version byte, a little-endian timestamp and a segment byte, with filler
    /// after the 16th byte.
    /// </summary>
    public class GhoMetadataRules
    {
        [Fact]
        public void Inspect_ReadsHeaderFieldsAndTimestampWindow()
        {
            string dir = NewTempDir();
            // 1000000000 seconds after the Unix epoch is 2001-09-09 01:46:40 UTC, so a timestamp
            // inside the accepted window comes back as CreatedUtc, and segment byte 3 is read back
            // as SegmentIndex.
            GhoMetadata meta = GhoMetadata.Inspect(WriteImage(dir, "a.gho", version: 5, timestamp: 1000000000, segment: 3));
            Assert.Null(meta.ErrorMessage);
            Assert.True(meta.IsValidGhostSignature);
            Assert.Equal("FE EF 01 05", meta.MagicHex);
            Assert.Equal("v5 (Norton Ghost 2003 / 8.x)", meta.FormatVersionDescription);
            Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc), meta.CreatedUtc);
            Assert.Equal(3, meta.SegmentIndex);

            // Timestamp 800000000 lies outside the window, so RawTimestamp still holds the number
            // but both CreatedUtc and CreatedLocal stay null; version 9 gets its own description.
            GhoMetadata outside = GhoMetadata.Inspect(WriteImage(dir, "b.gho", version: 9, timestamp: 800000000));
            Assert.Equal(800000000u, outside.RawTimestamp);
            Assert.Null(outside.CreatedUtc);
            Assert.Null(outside.CreatedLocal);
            Assert.Equal("v9 (Symantec Ghost)", outside.FormatVersionDescription);
        }

        [Fact]
        public void Inspect_ReportsNonGhostShortAndMissingFiles()
        {
            string dir = NewTempDir();
            string zip = Path.Combine(dir, "z.gho");
            // A ZIP-style header still gets its first four bytes shown as MagicHex, with no error:
            // the signature check fails but the read itself succeeds.
            File.WriteAllBytes(zip, Encoding.ASCII.GetBytes("PK\u0003\u0004 not a ghost file"));
            GhoMetadata notGhost = GhoMetadata.Inspect(zip);
            Assert.False(notGhost.IsValidGhostSignature);
            Assert.Equal("50 4B 03 04", notGhost.MagicHex);
            Assert.Null(notGhost.ErrorMessage);

            string shortFile = Path.Combine(dir, "s.gho");
            // Fifteen bytes start with a valid signature yet still produce the too-small error, so
            // the length check runs regardless of the magic bytes.
            File.WriteAllBytes(shortFile, new byte[] { 0xFE, 0xEF, 0x01, 0x07, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 });
            Assert.Equal("Tệp quá nhỏ để là định dạng ảnh Ghost hợp lệ.", GhoMetadata.Inspect(shortFile).ErrorMessage);
            Assert.Equal("Tệp không tồn tại.", GhoMetadata.Inspect(Path.Combine(dir, "none.gho")).ErrorMessage);
        }

        [Fact]
        public void SpanDetection_MatchesByTimestampOrFiveCharacterPrefix()
        {
            string dir = NewTempDir();
            // Filler 84 plus the 16-byte header makes this image 100 bytes.
            string image = WriteImage(dir, "Backup.gho", timestamp: 1234567890, filler: 84);
            // zzz.ghs has a different name but the same timestamp, so it joins the span by
            // timestamp; it is 20 bytes.
            WriteImage(dir, "zzz.ghs", timestamp: 1234567890, filler: 4);
            // BACKU9.ghs has no header at all but shares the first five characters with Backup
            // ignoring case, so it matches by prefix; it is 10 bytes.
            File.WriteAllBytes(Path.Combine(dir, "BACKU9.ghs"), new byte[10]);
            // Backx.ghs differs in the fifth character and in timestamp, so neither rule matches
            // it, and other.ghs is excluded the same way.
            WriteImage(dir, "Backx.ghs", timestamp: 1);
            WriteImage(dir, "other.ghs", timestamp: 1);

            GhoMetadata meta = GhoMetadata.Inspect(image);
            Assert.Equal(new[] { "BACKU9.ghs", "zzz.ghs" }, meta.SpanFiles.Select(Path.GetFileName));
            // The total counts the image itself plus both span files: 100 + 20 + 10 = 130.
            Assert.Equal(100 + 20 + 10, meta.TotalSpanSizeBytes);

            string shortDir = NewTempDir();
            string abc = Path.Combine(shortDir, "abc.gho");
            File.WriteAllBytes(abc, new byte[20]);
            File.WriteAllBytes(Path.Combine(shortDir, "abc1.ghs"), new byte[20]);
            // abc1.ghs is not listed even though its name begins with abc and both files are
            // zero-filled, so a name shorter than five characters gives no prefix match here.
            Assert.Empty(GhoMetadata.Inspect(abc).SpanFiles);
        }

        [Fact]
        public void FormatBytes_ScalesUpToTerabytes()
        {
            // 1023 stays in bytes, while 1536 / 1024 gives 1.5 KB; 2048 TB shows that scaling
            // stops at terabytes instead of moving on to a larger unit.
            Assert.Equal("0 B", GhoMetadata.FormatBytes(0));
            Assert.Equal("1023 B", GhoMetadata.FormatBytes(1023));
            Assert.Equal("1.5 KB", GhoMetadata.FormatBytes(1536));
            Assert.Equal("2048 TB", GhoMetadata.FormatBytes(2048L * 1024 * 1024 * 1024 * 1024));
        }

        [Fact]
        public void ComputeMd5_HashesReportsProgressAndCancels()
        {
            string path = WriteImage(NewTempDir(), "m.gho", filler: 2500000);
            List<int> progress = new List<int>();
            // This is the MD5 of the ASCII text hello, in uppercase hex; the null progress and
            // cancel callbacks must be accepted.
            Assert.Equal("5D41402ABC4B2A76B9719D911017C592", GhoMetadata.ComputeMd5(WriteText("hello"), null, null));
            string hash = GhoMetadata.ComputeMd5(path, progress.Add, () => false);
            Assert.Equal(32, hash.Length);
            // The file is 2,500,016 bytes; 1,048,576 bytes is 41.9% and 2,097,152 bytes is 83.9%,
            // so the expected 41, 83, 100 fit truncated percentages after each 1 MiB read, ending
            // at 100.
            Assert.Equal(new[] { 41, 83, 100 }, progress);
            // When the cancel callback returns true, ComputeMd5 returns null instead of a hash.
            Assert.Null(GhoMetadata.ComputeMd5(path, null, () => true));
        }

        /// <summary>
        /// Each call gets its own fresh directory, so repeated calls never overwrite one another.
        /// </summary>
        private static string WriteText(string text)
        {
            string path = Path.Combine(NewTempDir(), "t.txt");
            File.WriteAllText(path, text);
            return path;
        }
    }

    /// <summary>
    /// AppConfig reads and writes config.ini in the test assembly's base directory, the same file
    /// MainForm uses, which is why the assembly disables parallel test runs.
    /// </summary>
    public class AppConfigRules
    {
        private static string ConfigFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");

        [Fact]
        public void SaveThenLoad_KeepsEveryValue()
        {
            // Every one of the five settings is written out and must come back unchanged.
            new AppConfig { Ghost64Path = "/a/g64", Ghost32Path = "/a/g32", GhostExpPath = "/a/exp", LastGhoPath = "/i/x.gho", LastExtractDir = "/o" }.Save();
            AppConfig loaded = AppConfig.Load();
            Assert.Equal(new[] { "/a/g64", "/a/g32", "/a/exp", "/i/x.gho", "/o" },
                new[] { loaded.Ghost64Path, loaded.Ghost32Path, loaded.GhostExpPath, loaded.LastGhoPath, loaded.LastExtractDir });
        }

        [Fact]
        public void Load_SkipsCommentsAndUnknownKeysAndSplitsAtFirstEquals()
        {
            // The file mixes lines that must be ignored (# and ; comments, blanks, an unknown key,
            // a line with no '=', an empty key) with lines that must be read.
            File.WriteAllLines(ConfigFile, new[]
            {
                "# comment", "; Ghost64Path=/ignored", "", "Unknown=1", "no equals here", "=/empty/key",
                "  ghost64path = C:\\x=y  ", "GHOSTEXPPATH=/first", "GhostExpPath=/second"
            });
            AppConfig loaded = AppConfig.Load();
            // The key matches regardless of case and spacing, both sides are trimmed, and the line
            // is split only at the first '=', so the value keeps its own x=y.
            Assert.Equal("C:\\x=y", loaded.Ghost64Path);
            // When a key appears twice, the later line wins.
            Assert.Equal("/second", loaded.GhostExpPath);
            // Keys that never appear load as null rather than as an empty string.
            Assert.Null(loaded.Ghost32Path);
            Assert.Null(loaded.LastGhoPath);
        }
    }

    /// <summary>
    /// Covers tool lookup order, command-line building, and running external processes through
    /// GhostEngineService.
    /// </summary>
    public class GhostEngineRules
    {
        [Fact]
        public void Detection_ConfiguredThenToolsFolderThenPathElseNull()
        {
            AppConfig config = new AppConfig();
            GhostEngineService engine = new GhostEngineService(config);
            string pathDir = NewTempDir();
            // WriteImage is used only to put a file with this name on disk; the file's contents do
            // not matter for lookup.
            string onPath = WriteImage(pathDir, "ghost32.exe");
            WriteImage(pathDir, "GhostExp.exe");
            Directory.CreateDirectory(engine.ToolsDirectory);
            string inTools = WriteImage(engine.ToolsDirectory, "GhostExp.exe");
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            try
            {
                Environment.SetEnvironmentVariable("PATH", pathDir + Path.PathSeparator + oldPath);
                // A configured path that does not exist is skipped, so ghost32 falls back to the
                // copy found on PATH.
                config.Ghost32Path = Path.Combine(pathDir, "missing.exe");
                config.GhostExpPath = "";
                engine.RefreshDetectedBinaries();
                Assert.Null(engine.DetectedGhost64);
                Assert.Equal(onPath, engine.DetectedGhost32);
                // GhostExp exists both on PATH and in ToolsDirectory; with an empty configured
                // path, the tools folder wins.
                Assert.Equal(inTools, engine.DetectedGhostExp);
                // Because no ghost64 was found, the preferred CLI is ghost32.
                Assert.Equal(onPath, engine.GetPreferredGhostCliBinary());

                config.Ghost64Path = Stub("ghost64.exe");
                config.GhostExpPath = Stub("GhostExp.exe");
                engine.RefreshDetectedBinaries();
                // A configured path that exists beats both the tools folder and PATH.
                Assert.Equal(Stub("GhostExp.exe"), engine.DetectedGhostExp);
                // ghost64 is preferred only on a 64-bit OS; otherwise ghost32 is still returned.
                Assert.Equal(Environment.Is64BitOperatingSystem ? Stub("ghost64.exe") : onPath, engine.GetPreferredGhostCliBinary());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
                // ToolsDirectory is a shared location this test created, so it is deleted to keep
                // GhostExp.exe from leaking into later tests.
                Directory.Delete(engine.ToolsDirectory, true);
            }
        }

        [Fact]
        public void ArgumentBuilders_QuoteImagesAndAddSwitches()
        {
            GhostEngineService engine = new GhostEngineService(new AppConfig());
            RestoreOptions load = new RestoreOptions
            {
                GhoFilePath = @"D:\My Images\a.gho", RestoreWholeDisk = true, TargetGhostDisk = 3, AutoConfirmSure = false, BatchMode = false,
                ExitOnComplete = false, DisableNtfsCheck = true, IgnoreIde = true, Password = "s3", ExtraFlags = "-split=2000"
            };
            // Whole-disk restore uses mode=load with just the disk number as dst, and the image
            // path is quoted because it contains a space. -sure, -batch and -fx are left out
            // because their flags are false; the other switches follow in the order shown.
            Assert.Equal("-clone,mode=load,src=\"D:\\My Images\\a.gho\",dst=3 -ntil -noide -pwd=s3 -split=2000", engine.BuildRestoreArguments(load));
            // Default options give partition mode pload from partition 1 to disk 1 partition 1,
            // turn on -sure, -batch and -fx, and still quote the empty image path.
            Assert.Equal("-clone,mode=pload,src=\"\":1,dst=1:1 -sure -batch -fx", engine.BuildRestoreArguments(new RestoreOptions()));

            Assert.Equal("-chkimg,\"/i/a b.gho\" -pwd=p", engine.BuildCheckImageArguments("/i/a b.gho", "p"));
            // An empty password adds no -pwd switch; null behaves the same way in the open
            // builder.
            Assert.Equal("-chkimg,\"/i/a.gho\"", engine.BuildCheckImageArguments("/i/a.gho", ""));
            Assert.Equal("\"/i/a.gho\" -pwd=p -corrupt", engine.BuildGhostExpOpenArguments("/i/a.gho", "p", true));
            Assert.Equal("\"/i/a.gho\"", engine.BuildGhostExpOpenArguments("/i/a.gho", null, false));
            // An empty InternalPath adds nothing, leaving only the image, the partition index and
            // the quoted destination.
            Assert.Equal("\"/i/a.gho\" 3 \"/o\" -pwd=p",
                engine.BuildGhostExpExtractArguments(new ExtractOptions { GhoFilePath = "/i/a.gho", SourcePartitionIndex = 3, InternalPath = "", DestinationDir = "/o", Password = "p" }));
        }

        [Fact]
        public void RunProcessAsync_ReportsOutputExitCodeCancelAndStartFailure()
        {
            GhostEngineService engine = new GhostEngineService(new AppConfig());
            string missing = Path.Combine(NewTempDir(), "none.gho");
            // The ghost64.exe stub echoes the switches it received, reports the missing image, and
            // exits with code 2.
            var failed = Run(engine, Stub("ghost64.exe"), engine.BuildCheckImageArguments(missing, null) + " -batch");
            Assert.Equal(2, failed.Code);
            Assert.Contains("ghost64.exe: switches -batch", failed.Lines);
            Assert.Contains("Error: image not found: " + missing, failed.Lines);
            // By the time onExit has run, IsProcessRunning is already false.
            Assert.False(engine.IsProcessRunning);

            int code = int.MinValue;
            using (var exited = new System.Threading.ManualResetEventSlim())
            {
                engine.RunProcessAsync("/bin/sleep", "30", true, line => { }, c => { code = c; exited.Set(); });
                Assert.True(engine.IsProcessRunning);
                // Cancelling a 30-second sleep must reach onExit within 10 seconds with a non-zero
                // code.
                engine.CancelActiveProcess();
                Assert.True(exited.Wait(10000));
            }
            Assert.NotEqual(0, code);

            // This path names a file that does not exist, so the start fails: onExit gets -1 and
            // exactly one error line is logged.
            var notStarted = Run(engine, Path.Combine(NewTempDir(), "ghost64.exe"), "-chkimg,x");
            Assert.Equal(-1, notStarted.Code);
            Assert.StartsWith("[LỖI] Không thể khởi chạy", Assert.Single(notStarted.Lines));
        }
    }

    /// <summary>
    /// Drives MainForm through its real buttons, with DialogAnswerer closing each message box and
    /// recording its caption.
    /// </summary>
    public class MainFormGuards
    {
        [Fact]
        public void Restore_StopsWithoutTargetOnTheImageDriveAndWhenNotConfirmed()
        {
            // If not run as administrator, this fails outright instead of being skipped.
            Assert.True(AdminHelper.IsAdministrator(), "restoring needs administrator rights: run the tests as root");
            string dir = NewTempDir();
            string image = WriteImage(dir, "Guard.gho");
            WriteConfig();
            string oldDir = Environment.CurrentDirectory;
            try
            {
                using (MainForm form = OpenForm(image))
                using (DialogAnswerer boxes = new DialogAnswerer(caption => DialogResult.No))
                {
                    FindButton(form, "Bung lên Ổ cứng / Phân vùng (Restore)").PerformClick();
                    Button start = FindButton(form, "Bắt đầu Bung Ghost");
                    // With no target selected, the first click stops at the missing-target box.
                    start.PerformClick();

                    // The drive root is trimmed of '\' and uppercased so it can be compared with
                    // PartitionItem.DriveLetter.
                    string imageDrive = Path.GetPathRoot(image).TrimEnd('\\').ToUpperInvariant();
                    Get<ListView>(form, "_lvDisks").Items.Cast<ListViewItem>().First(i => ((PartitionItem)i.Tag).DriveLetter == imageDrive).Selected = true;
                    // When the target is the drive that holds the image, the data-safety box
                    // appears.
                    start.PerformClick();

                    Environment.CurrentDirectory = dir;
                    // A bare file name is resolved against the current directory, which is set to
                    // the image's folder just above. This click reaches the overwrite
                    // confirmation, and the No answer cancels it.
                    Get<TextBox>(form, "_txtGhoPath").Text = "Guard.gho";
                    start.PerformClick();

                    Assert.Equal(new[] { "Chưa chọn đích", "Cảnh báo an toàn dữ liệu", "Cảnh báo ghi đè dữ liệu" }, boxes.Captions);
                    string log = Get<TextBox>(form, "_txtLog").Text;
                    Assert.Contains("Người dùng đã hủy thao tác bung Ghost.", log);
                    // Since every box was declined, the log records the cancel and no restore
                    // progress line appears.
                    Assert.DoesNotContain("Tiến trình bung Ghost", log);
                }
            }
            finally
            {
                Environment.CurrentDirectory = oldDir;
            }
        }

        [Fact]
        public void ToolJobs_AskForAnImageThenPromptForTheMissingTool()
        {
            WriteConfig(withTools: false);
            using (MainForm form = OpenForm(null))
            using (DialogAnswerer boxes = new DialogAnswerer(caption => DialogResult.Yes))
            {
                Button open = FindButton(form, "Mở bằng Ghost Explorer (GUI)");
                open.PerformClick();
                // LoadGhoFile is private, so it is called through reflection to load an image
                // without any dialog.
                Call(form, "LoadGhoFile", WriteImage(NewTempDir(), "NoTool.gho"));
                open.PerformClick();
                Assert.Equal(new[] { "Thiếu tệp .GHO", "Thiếu công cụ lõi Ghost" }, boxes.Captions);
                // Answering Yes to the missing-tool box must leave the settings panel visible.
                Assert.True(Get<Panel>(form, "_panelSettings").Visible);
            }
        }
    }

    public class DiskEnumeratorRules
    {
        [Fact]
        public void EnumerateDisks_SortedWithPartitionsNumberedFromOne()
        {
            // This reads the real machine's disks, so it needs at least one disk to be present.
            List<PhysicalDiskInfo> disks = DiskEnumerator.EnumerateDisks();
            Assert.NotEmpty(disks);
            Assert.Equal(disks.Select(d => d.DiskIndex).OrderBy(i => i), disks.Select(d => d.DiskIndex));
            foreach (PhysicalDiskInfo disk in disks)
            {
                // Ghost partition numbers run 1..n in list order, while PartitionIndex values only
                // have to be in ascending order.
                Assert.Equal(Enumerable.Range(1, disk.Partitions.Count), disk.Partitions.Select(p => p.GhostPartitionNumber));
                Assert.Equal(disk.Partitions.Select(p => p.PartitionIndex).OrderBy(i => i), disk.Partitions.Select(p => p.PartitionIndex));
            }
        }
    }
}

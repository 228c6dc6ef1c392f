/*
 * Inspects a disk-image file without loading it whole. Inspect reads the first 128 bytes, checks a
 * three-byte signature, and takes a version byte, a little-endian creation timestamp and a segment
 * byte. It then calls DetectSpanFiles, which scans the same folder for .ghs segments tied to the
 * image by a matching timestamp or a name prefix and adds their sizes to the total. Failures come
 * back as ErrorMessage text on the returned object instead of being thrown. FormatBytes turns
 * sizes into display text, and ComputeMd5 hashes a whole file in 1 MB chunks with progress and
 * cancellation callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GhostUnpacker.Models
{
    /// <summary>
    /// A step that fails or is never reached leaves its fields at their defaults, so ErrorMessage
    /// is the only sign that a result is incomplete.
    /// </summary>
    public class GhoMetadata
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public long FileSizeBytes { get; set; }
        /// <summary>
        /// Starts as the primary file's length, and DetectSpanFiles adds the length of each related
        /// segment it finds.
        /// </summary>
        public long TotalSpanSizeBytes { get; set; }

        public bool IsValidGhostSignature { get; set; }
        public byte FormatVersion { get; set; }
        public string FormatVersionDescription { get; set; }

        /// <summary>
        /// The first four header bytes as spaced uppercase hex; this is filled for any file of at
        /// least 16 bytes, even one without a valid signature.
        /// </summary>
        public string MagicHex { get; set; }
        /// <summary>
        /// Stays null when the signature is invalid or when the raw timestamp falls outside the
        /// accepted window.
        /// </summary>
        public DateTime? CreatedUtc { get; set; }
        public DateTime? CreatedLocal { get; set; }
        public uint RawTimestamp { get; set; }

        /// <summary>
        /// Raw header byte 8, set only when the signature matches.
        /// </summary>
        public int SegmentIndex { get; set; }
        public List<string> SpanFiles { get; set; } = new List<string>();
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Does not throw for I/O problems: a missing file, a short file and a read error all come
        /// back as ErrorMessage with whatever fields were already filled.
        /// </summary>
        public static GhoMetadata Inspect(string filePath)
        {
            var meta = new GhoMetadata { FilePath = filePath };

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                meta.ErrorMessage = "Tệp không tồn tại.";
                return meta;
            }

            try
            {
                var fi = new FileInfo(filePath);
                meta.FileName = fi.Name;
                meta.FileSizeBytes = fi.Length;
                // Set here so that DetectSpanFiles can add segment lengths on top of it.
                meta.TotalSpanSizeBytes = fi.Length;

                // Đọc 128 bytes header của Ghost
                byte[] header = new byte[128];
                int bytesRead = 0;
                // FileShare.ReadWrite lets the header be read while another process holds the file
                // open for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A single Read may return fewer than 128 bytes; only the returned count is
                    // checked below.
                    bytesRead = fs.Read(header, 0, header.Length);
                }

                // Sixteen bytes cover every offset used below: the signature and version at 0-3,
                // the timestamp at 4-7 and the segment byte at 8.
                if (bytesRead < 16)
                {
                    meta.ErrorMessage = "Tệp quá nhỏ để là định dạng ảnh Ghost hợp lệ.";
                    return meta;
                }

                meta.MagicHex = $"{header[0]:X2} {header[1]:X2} {header[2]:X2} {header[3]:X2}";

                // Ghost Header (Norton / Symantec Ghost)
                // Offset 0-3: FE EF 01 VV
                // Offset 4-7: Timestamp (Little Endian uint32)
                if (header[0] == 0xFE && header[1] == 0xEF && header[2] == 0x01)
                {
                    meta.IsValidGhostSignature = true;
                    meta.FormatVersion = header[3];
                    meta.FormatVersionDescription = DescribeVersion(header[3]);

                    // Example: bytes 4-7 of 00 00 00 40 give 0x40000000, which is 1073741824
                    // seconds after the Unix epoch.
                    uint ts = BitConverter.ToUInt32(header, 4);
                    meta.RawTimestamp = ts;

                    // A value at or below the lower bound, or at or above the upper one, is kept
                    // only in RawTimestamp, and both Created fields stay null.
                    if (ts > 800000000 && ts < 4102444800) // Reasonable epoch window
                    {
                        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        var dt = epoch.AddSeconds(ts);
                        meta.CreatedUtc = dt;
                        // ToLocalTime converts using the machine's current time zone.
                        meta.CreatedLocal = dt.ToLocalTime();
                    }

                    meta.SegmentIndex = header[8];
                }
                else
                {
                    meta.IsValidGhostSignature = false;
                    meta.FormatVersionDescription = "Không khớp chữ ký Ghost chuẩn (FE EF 01)";
                }

                // Phát hiện chuỗi phân mảnh (spans .ghs liên quan)
                DetectSpanFiles(fi, meta);
            }
            catch (Exception ex)
            {
                // Fields set before the exception are kept, so a partial result can carry both
                // data and an error.
                meta.ErrorMessage = "Lỗi đọc header tệp: " + ex.Message;
            }

            return meta;
        }

        /// <summary>
        /// Adds each related .ghs file in the primary file's folder to SpanFiles and its length to
        /// the total. A header error on one segment is skipped, but any other exception ends the
        /// scan and keeps what was already added.
        /// </summary>
        private static void DetectSpanFiles(FileInfo primaryFile, GhoMetadata meta)
        {
            if (primaryFile.Directory == null || !primaryFile.Directory.Exists) return;

            try
            {
                string[] spans = Directory.GetFiles(primaryFile.DirectoryName, "*.ghs", SearchOption.TopDirectoryOnly);
                // An ordinal, case-insensitive sort puts SpanFiles in name order, whatever order
                // the file system returns.
                Array.Sort(spans, StringComparer.OrdinalIgnoreCase);

                string baseName = Path.GetFileNameWithoutExtension(primaryFile.Name);

                foreach (string s in spans)
                {
                    bool related = false;

                    // 1. So sánh Timestamp header nén GHS (chuẩn xác 100%)
                    if (meta.IsValidGhostSignature && meta.RawTimestamp > 0)
                    {
                        // The timestamp test runs only when the primary file had a valid signature
                        // and a nonzero timestamp; the segment must then carry the same signature
                        // and exactly the same raw timestamp.
                        try
                        {
                            byte[] sHeader = new byte[8];
                            using (var sfs = new FileStream(s, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                if (sfs.Read(sHeader, 0, 8) == 8 && sHeader[0] == 0xFE && sHeader[1] == 0xEF && sHeader[2] == 0x01)
                                {
                                    uint sTs = BitConverter.ToUInt32(sHeader, 4);
                                    if (sTs == meta.RawTimestamp)
                                    {
                                        related = true;
                                    }
                                }
                            }
                        }
                        catch { /* Bỏ qua */ }
                    }

                    // 2. Tên gợi nhớ
                    if (!related)
                    {
                        string spanBase = Path.GetFileNameWithoutExtension(s);
                        // Name fallback: with a base name of "BACKUP" the prefix is "BACKU", so
                        // "backup002" matches. Base names shorter than 4 characters never match by
                        // name, and a 4-character base name uses all four characters.
                        if (baseName.Length >= 4 && spanBase.StartsWith(baseName.Substring(0, Math.Min(baseName.Length, 5)), StringComparison.OrdinalIgnoreCase))
                        {
                            related = true;
                        }
                    }

                    // A segment that would pass both tests is added only once, because the name
                    // test runs only after the header test has failed.
                    if (related)
                    {
                        meta.SpanFiles.Add(s);
                        var fi = new FileInfo(s);
                        meta.TotalSpanSizeBytes += fi.Length;
                    }
                }
            }
            catch { /* Bỏ qua lỗi đĩa */ }
        }

        /// <summary>
        /// Maps the version byte to a label; an unlisted value still gets a generic label with its
        /// number.
        /// </summary>
        private static string DescribeVersion(byte version)
        {
            switch (version)
            {
                case 3:
                case 4: return $"v{version} (Norton Ghost 5.x - 7.x)";
                case 5: return "v5 (Norton Ghost 2003 / 8.x)";
                case 6: return "v6 (Symantec Ghost 8.x - 11.0)";
                case 7: return "v7 (Symantec Ghost 11.5 / 12.x)";
                default: return $"v{version} (Symantec Ghost)";
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the TB suffix is reached. Example: 1536
        /// gives "1.5 KB", while 0 or a negative value stays in B.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double dblSByte = bytes;
            int i = 0;
            while (dblSByte >= 1024 && i < suffix.Length - 1)
            {
                dblSByte /= 1024;
                i++;
            }
            return $"{dblSByte:0.##} {suffix[i]}";
        }
        /// <summary>
        /// Returns the file's MD5 as 32 uppercase hex characters, or null if shouldCancel returns
        /// true before a chunk is hashed; either callback may be null.
        /// </summary>
        public static string ComputeMd5(string filePath, Action<int> progressCallback, Func<bool> shouldCancel)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
                {
                    long totalSize = fs.Length;
                    long readSoFar = 0;
                    byte[] buffer = new byte[1024 * 1024];
                    int bytesRead;
                    // Starts at -1 so that the first computed percentage is always reported.
                    int lastPercent = -1;

                    while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Cancellation is checked once per 1 MB chunk, so a cancel request waits
                        // for at most one more read.
                        if (shouldCancel != null && shouldCancel()) return null;

                        md5.TransformBlock(buffer, 0, bytesRead, null, 0);
                        readSoFar += bytesRead;

                        if (totalSize > 0 && progressCallback != null)
                        {
                            // Multiplying before dividing keeps integer precision. Example: 524288
                            // bytes read of 2097152 gives 52428800 / 2097152 = 25.
                            int percent = (int)((readSoFar * 100) / totalSize);
                            // The callback fires only when the whole percentage changes, so a file
                            // of any size produces at most 101 calls.
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                progressCallback(percent);
                            }
                        }
                    }

                    // The empty final block closes the hash so that md5.Hash can be read; an empty
                    // file skips the loop and still hashes correctly here.
                    md5.TransformFinalBlock(new byte[0], 0, 0);
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in md5.Hash)
                    {
                        sb.Append(b.ToString("x2"));
                    }
                    return sb.ToString().ToUpperInvariant();
                }
            }
        }
    }
}

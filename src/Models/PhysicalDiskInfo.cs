/*
 * Holds one physical disk and its partitions for display. It turns the zero-based indexes Windows
 * reports into the one-based disk:partition addresses used for restores; DiskEnumerator fills
 * these objects and the display properties format sizes with FormatBytes.
 */
using System.Collections.Generic;

namespace GhostUnpacker.Models
{
    public class PhysicalDiskInfo
    {
        public int DiskIndex { get; set; }                // 0-based (Windows)
        /// <summary>
        /// Example: Windows disk 0 becomes disk 1 here.
        /// </summary>
        public int GhostDiskNumber => DiskIndex + 1;       // 1-based (Ghost Restore format: hdX/diskX)
        public string Model { get; set; }
        public string InterfaceType { get; set; }
        public string MediaType { get; set; }
        public long SizeBytes { get; set; }
        public List<PartitionItem> Partitions { get; set; } = new List<PartitionItem>();

        /// <summary>
        /// A blank model or interface type is replaced with fixed text so the label never has empty
        /// parts.
        /// </summary>
        public string DisplayName => $"Disk {GhostDiskNumber} - {(string.IsNullOrEmpty(Model) ? "Unknown Disk" : Model.Trim())} ({GhoMetadata.FormatBytes(SizeBytes)}, {(string.IsNullOrEmpty(InterfaceType) ? "Disk" : InterfaceType)})";
    }

    public class PartitionItem
    {
        public int DiskIndex { get; set; }
        public int PartitionIndex { get; set; }            // 0-based
        public int GhostDiskNumber => DiskIndex + 1;        // 1-based
        /// <summary>
        /// Stored rather than derived from PartitionIndex, because DiskEnumerator renumbers the
        /// partitions 1..n after sorting them.
        /// </summary>
        public int GhostPartitionNumber { get; set; }       // 1-based (Ghost Restore format: :1, :2, :3)
        public string DiskModel { get; set; }
        public string DriveLetter { get; set; }
        public string VolumeLabel { get; set; }
        public string FileSystem { get; set; }
        public long SizeBytes { get; set; }
        public long FreeBytes { get; set; }
        public bool IsSystemDrive { get; set; }
        public bool IsBootPartition { get; set; }
        public string PartitionType { get; set; }

        /// <summary>
        /// Example: disk index 0 with partition number 2 gives "1:2".
        /// </summary>
        public string GhostAddress => $"{GhostDiskNumber}:{GhostPartitionNumber}";
        public string DisplayLabel
        {
            get
            {
                string letter = string.IsNullOrEmpty(DriveLetter) ? "(Ẩn)" : DriveLetter;
                string lbl = string.IsNullOrEmpty(VolumeLabel) ? "Không tên" : VolumeLabel;
                string sys = IsSystemDrive ? " [HỆ THỐNG]" : "";
                // A missing drive letter, label or file system gets fixed text, and an unknown
                // file system shows as RAW.
                return $"{GhostAddress} | {letter} - {lbl} ({(string.IsNullOrEmpty(FileSystem) ? "RAW" : FileSystem)}, {GhoMetadata.FormatBytes(SizeBytes)}){sys}";
            }
        }
    }
}

/*
 * Plain option holders, one for restoring an image to a disk or partition and one for extracting
 * files from a partition inside an image. Nothing here reads or checks the values. The defaults
 * are source partition 1 and target disk 1, partition 1.
 */
namespace GhostUnpacker.Services
{
    public class RestoreOptions
    {
        public string GhoFilePath { get; set; }

        // Khôi phục đơn lẻ phân vùng hay toà ảnh ổ đĩa
        public bool RestoreWholeDisk { get; set; }

        // 1. Phân vùng nguồn trong tệp GHO
        public int SourcePartitionIndex { get; set; } = 1;

        // 2. Phân vùng đích trên máy vật lý (Ghost Addressing hoặc Native)
        // Ví dụ: 1:1 (Disk 1, Partition 1)
        public int TargetGhostDisk { get; set; } = 1;
        /// <summary>
        /// The target numbers use the one-based disk:partition form that PartitionItem.GhostAddress
        /// shows, so "1:1" means the first partition of the first disk.
        /// </summary>
        public int TargetGhostPartition { get; set; } = 1;

        // 3. Cài đặt dòng lệnh chạy Ghost
        public bool AutoConfirmSure { get; set; } = true;
        public bool BatchMode { get; set; } = true;
        public bool AutoReboot { get; set; } = false;
        public bool ExitOnComplete { get; set; } = true;
        public bool IgnoreCrc { get; set; } = false;
        public bool DisableNtfsCheck { get; set; }
        public bool IgnoreIde { get; set; } = false;
        public string Password { get; set; }
        public string ExtraFlags { get; set; }
    }

    public class ExtractOptions
    {
        public string GhoFilePath { get; set; }
        /// <summary>
        /// The source partition is one-based, the same as in the restore options.
        /// </summary>
        public int SourcePartitionIndex { get; set; } = 1;
        public string InternalPath { get; set; } // Đường dẫn trong drive ảo (VD: \Windows\System32\config, hoặc "" để giải nén toàn bộ)
        public string DestinationDir { get; set; }
        public bool IgnoreCorrupt { get; set; }
        public string Password { get; set; }
    }
}

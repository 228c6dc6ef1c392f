/*
 * Builds the list of physical disks and their partitions from four WMI queries. These are disks
 * keyed by index, logical volumes keyed by drive letter, the association that links partition
 * device IDs to letters, and finally the partitions themselves. Each partition is attached to its
 * disk and filled with volume data through that link. Results are sorted by disk and partition
 * index, and partitions are renumbered from 1. If any WMI step throws, everything collected is
 * discarded, and one pseudo-disk built from the ready fixed and removable drives is returned
 * instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using GhostUnpacker.Models;

namespace GhostUnpacker.Services
{
    public static class DiskEnumerator
    {
        /// <summary>
        /// Volume fields from Win32_LogicalDisk, kept only until they are copied into a matching
        /// PartitionItem.
        /// </summary>
        private class LogicalVolumeInfo
        {
            public string DriveLetter;
            public string VolumeLabel;
            public string FileSystem;
            public long SizeBytes;
            public long FreeBytes;
        }

        /// <summary>
        /// Returns disks in ascending index order, possibly none; the fallback path gives at most
        /// one disk.
        /// </summary>
        public static List<PhysicalDiskInfo> EnumerateDisks()
        {
            var disks = new List<PhysicalDiskInfo>();
            // A root such as "C:\" is reduced to "C:" so it compares equal to the DeviceID of a
            // WMI logical disk, which has no trailing backslash.
            string sysDrive = string.IsNullOrEmpty(Environment.SystemDirectory) ? null : Path.GetPathRoot(Environment.SystemDirectory);
            if (!string.IsNullOrEmpty(sysDrive))
            {
                sysDrive = sysDrive.TrimEnd('\\').ToUpperInvariant();
            }

            try
            {
                // 1. Truy vấn Disk Drive
                var diskMap = new Dictionary<int, PhysicalDiskInfo>();
                // Missing text properties become empty strings and a missing Size becomes 0, so
                // later formatting never meets null.
                using (var searcher = new ManagementObjectSearcher("SELECT Index, Model, InterfaceType, MediaType, Size FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var disk = new PhysicalDiskInfo
                        {
                            DiskIndex = Convert.ToInt32(obj["Index"]),
                            Model = Convert.ToString(obj["Model"] ?? "").Trim(),
                            InterfaceType = Convert.ToString(obj["InterfaceType"] ?? "").Trim(),
                            MediaType = Convert.ToString(obj["MediaType"] ?? "").Trim(),
                            SizeBytes = obj["Size"] != null ? Convert.ToInt64(obj["Size"]) : 0L
                        };
                        // The indexer is used so that a repeated Index overwrites the earlier
                        // entry instead of throwing.
                        diskMap[disk.DiskIndex] = disk;
                    }
                }

                // 2. Truy vấn Logical Volume (Win32_LogicalDisk)
                var volumeMap = new Dictionary<string, LogicalVolumeInfo>(StringComparer.OrdinalIgnoreCase);
                // Letters are upper-cased and the map ignores case, so "c:" and "C:" land on the
                // same key.
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceID, VolumeName, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string dl = Convert.ToString(obj["DeviceID"] ?? "").Trim().ToUpperInvariant();
                        if (!string.IsNullOrEmpty(dl))
                        {
                            var vol = new LogicalVolumeInfo
                            {
                                DriveLetter = dl,
                                VolumeLabel = Convert.ToString(obj["VolumeName"] ?? "").Trim(),
                                FileSystem = Convert.ToString(obj["FileSystem"] ?? "").Trim(),
                                SizeBytes = obj["Size"] != null ? Convert.ToInt64(obj["Size"]) : 0L,
                                FreeBytes = obj["FreeSpace"] != null ? Convert.ToInt64(obj["FreeSpace"]) : 0L
                            };
                            volumeMap[dl] = vol;
                        }
                    }
                }

                // 3. Truy vấn Mối quan hệ Letter-to-Partition (Win32_LogicalDiskToPartition)
                var deviceIdToDriveLetter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Pulls the quoted DeviceID out of a WMI object path. Example:
                // Win32_DiskPartition.DeviceID="Disk #0, Partition #1" yields Disk #0, Partition
                // #1.
                var regex = new Regex("DeviceID=\"([^\"]+)\"", RegexOptions.IgnoreCase);

                using (var relSearcher = new ManagementObjectSearcher("SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
                {
                    foreach (ManagementObject obj in relSearcher.Get())
                    {
                        string ant = Convert.ToString(obj["Antecedent"] ?? "");
                        string dep = Convert.ToString(obj["Dependent"] ?? "");

                        var matchAnt = regex.Match(ant);
                        var matchDep = regex.Match(dep);

                        // A pair whose path lacks a DeviceID is skipped, and if several letters
                        // link to one partition the last one seen wins.
                        if (matchAnt.Success && matchDep.Success)
                        {
                            // Antecedent names the partition and Dependent names the logical disk,
                            // so the map goes from partition ID to drive letter.
                            string deviceId = matchAnt.Groups[1].Value;
                            string driveLetter = matchDep.Groups[1].Value.ToUpperInvariant();
                            deviceIdToDriveLetter[deviceId] = driveLetter;
                        }
                    }
                }

                // 4. Truy vấn Disk Partition (Win32_DiskPartition)
                using (var partSearcher = new ManagementObjectSearcher("SELECT DeviceID, DiskIndex, Index, Size, Type, BootPartition FROM Win32_DiskPartition"))
                {
                    foreach (ManagementObject obj in partSearcher.Get())
                    {
                        int diskIndex = Convert.ToInt32(obj["DiskIndex"]);
                        // A partition whose disk index was not returned by the first query is
                        // dropped.
                        if (diskMap.TryGetValue(diskIndex, out PhysicalDiskInfo parentDisk))
                        {
                            // The GhostPartitionNumber set here is provisional, because the loop
                            // after the queries overwrites it once the partitions are sorted.
                            var part = new PartitionItem
                            {
                                DiskIndex = diskIndex,
                                DiskModel = parentDisk.Model,
                                PartitionIndex = Convert.ToInt32(obj["Index"]),
                                GhostPartitionNumber = Convert.ToInt32(obj["Index"]) + 1,
                                SizeBytes = obj["Size"] != null ? Convert.ToInt64(obj["Size"]) : 0L,
                                PartitionType = Convert.ToString(obj["Type"] ?? "").Trim(),
                                IsBootPartition = obj["BootPartition"] != null && Convert.ToBoolean(obj["BootPartition"])
                            };

                            string devId = Convert.ToString(obj["DeviceID"] ?? "").Trim();
                            // A partition with no linked letter keeps a null letter, label and
                            // file system and is never marked as the system drive.
                            if (deviceIdToDriveLetter.TryGetValue(devId, out string linkedLetter))
                            {
                                part.DriveLetter = linkedLetter;
                                if (volumeMap.TryGetValue(linkedLetter, out LogicalVolumeInfo vol))
                                {
                                    part.VolumeLabel = vol.VolumeLabel;
                                    part.FileSystem = vol.FileSystem;
                                    // The volume size replaces the partition size only when WMI
                                    // reported a positive value; otherwise the partition's own
                                    // size stays.
                                    if (vol.SizeBytes > 0) part.SizeBytes = vol.SizeBytes;
                                    part.FreeBytes = vol.FreeBytes;
                                }

                                if (!string.IsNullOrEmpty(sysDrive) && linkedLetter.Equals(sysDrive, StringComparison.OrdinalIgnoreCase))
                                {
                                    part.IsSystemDrive = true;
                                }
                            }

                            parentDisk.Partitions.Add(part);
                        }
                    }
                }

                // Kết hợp, sắp xếp theo index vật lý
                foreach (var disk in diskMap.Values)
                {
                    disk.Partitions.Sort((a, b) => a.PartitionIndex.CompareTo(b.PartitionIndex));

                    // Re-index ghost partition chuẩn theo thứ tự sắp xếp
                    for (int i = 0; i < disk.Partitions.Count; i++)
                    {
                        // Numbers follow the sorted order with no gaps. Example: partition indexes
                        // 0, 1 and 3 become numbers 1, 2 and 3, not 1, 2 and 4.
                        disk.Partitions[i].GhostPartitionNumber = i + 1;
                    }

                    disks.Add(disk);
                }

                // Dictionary enumeration order is unspecified, which is why the disk list is
                // sorted here.
                disks.Sort((a, b) => a.DiskIndex.CompareTo(b.DiskIndex));
            }
            catch
            {
                // FALLBACK: Nếu Win32_DiskDrive bị hỏng hoàn toàn, liệt kê ổ đĩa logic
                var fallbackDisk = new PhysicalDiskInfo { DiskIndex = 0, Model = "Local Storage (WMI Fallback)", InterfaceType = "Local" };
                // Every fallback partition uses disk index 0; pIdx counts only accepted drives, so
                // partition numbers run 1..n without gaps.
                int pIdx = 0;
                foreach (var logicalDrive in DriveInfo.GetDrives())
                {
                    // IsReady is checked first, because reading the size or format of a drive with
                    // no media throws.
                    if (logicalDrive.IsReady && (logicalDrive.DriveType == DriveType.Fixed || logicalDrive.DriveType == DriveType.Removable))
                    {
                        var part = new PartitionItem
                        {
                            DiskIndex = 0,
                            PartitionIndex = pIdx,
                            GhostPartitionNumber = pIdx + 1,
                            DiskModel = fallbackDisk.Model,
                            DriveLetter = logicalDrive.Name.TrimEnd('\\').ToUpperInvariant(),
                            VolumeLabel = logicalDrive.VolumeLabel,
                            FileSystem = logicalDrive.DriveFormat,
                            SizeBytes = logicalDrive.TotalSize,
                            FreeBytes = logicalDrive.AvailableFreeSpace,
                            IsSystemDrive = (logicalDrive.Name.TrimEnd('\\').ToUpperInvariant().Equals(sysDrive, StringComparison.OrdinalIgnoreCase))
                        };
                        fallbackDisk.Partitions.Add(part);
                        // The pseudo-disk's size is the sum of its volumes, not the size of any
                        // real disk.
                        fallbackDisk.SizeBytes += logicalDrive.TotalSize;
                        pIdx++;
                    }
                }

                // If no fixed or removable drive is ready, the returned list is empty.
                if (fallbackDisk.Partitions.Count > 0) disks.Add(fallbackDisk);
            }

            return disks;
        }
    }
}

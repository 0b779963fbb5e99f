using System.Collections.Generic;

namespace Telmetra.Data
{
    /// <summary>
    /// What a recovery point holds: its totals and the disk layout of the computer it was taken from.
    /// </summary>
    public class SnapshotRecord
    {
        public ulong TotalFiles { get; set; }
        public long TotalFolders { get; set; }
        public ulong TotalSize { get; set; }
        public List<Disk> Disks { get; set; } = new List<Disk>();
    }

    /// <summary>
    /// A disk of the backed-up computer. PartitionStyle is Windows' PARTITION_STYLE: 0 MBR, 1 GPT.
    /// </summary>
    public class Disk
    {
        public int DiskNumber { get; set; }
        public string Model { get; set; }
        public ulong Size { get; set; }
        public int PartitionStyle { get; set; }
        public List<Volume> Volumes { get; set; } = new List<Volume>();
    }

    /// <summary>
    /// A volume of a backed-up disk; MountPoint is where it was mounted, e.g. C:\.
    /// </summary>
    public class Volume
    {
        public string MountPoint { get; set; }
        public string Label { get; set; }
        public string FileSystem { get; set; }
        public ulong Size { get; set; }
    }
}

using System.Text.Json;
using Telmetra.Data;
using Telmetra.Lib;
using Xunit;

namespace Telmetra.Tests
{
    [Collection("stand-ins")]
    public class DiskManagerTests
    {
        [Fact]
        public void SystemDisksComeFromDiskpartsListAndDetails()
        {
            StandIns.FreshDisks();

            List<BasicDisk> disks = DiskManager.GetSystemDisks();

            Assert.Equal(new[] { 0, 1 }, disks.Select(d => d.DiskNumber));
            Assert.Equal(new[] { "Virtual NVMe Disk", "Virtual SATA Disk" }, disks.Select(d => d.Model));
            Assert.Equal(new[] { "NVMe", "SATA" }, disks.Select(d => d.DeviceBusType));
            Assert.Equal(new[] { 64UL << 30, 32UL << 30 }, disks.Select(d => d.Size));
            Assert.All(disks, d => Assert.False(d.Selected));
        }

        [Fact]
        public void PartitionDiskLaysOutTheSnapshotDiskAndMountsItsVolumes()
        {
            string root = StandIns.FreshDisks();
            var layout = new Disk { PartitionStyle = 1 };
            // (5 << 30) + 1 is one byte over 5120 MB, hence the 5121 MB first partition asserted
            // below.
            layout.Volumes.Add(new Volume { MountPoint = "C:\\", Label = "System", FileSystem = "NTFS", Size = (5UL << 30) + 1 });
            layout.Volumes.Add(new Volume { MountPoint = "D:\\", Label = "Data", FileSystem = "exFAT", Size = 1UL << 30 });

            // Disk 1 is the 32 GB disk; the folders follow the volumes' order, so folders[1] is
            // D:'s, which the last assert finds under disk1/part2.
            List<string> folders = DiskManager.PartitionDisk(1, layout);
            File.WriteAllText(Path.Combine(folders[1], "a.txt"), "restored");

            JsonElement disk = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "disks.json"))).RootElement[1];
            Assert.True(disk.GetProperty("Gpt").GetBoolean());
            // Disk 1 holds 32768 MB, so the second partition gets 32768 − 5121 = 27647 MB.
            var parts = disk.GetProperty("Partitions").EnumerateArray().ToList();
            // The first volume is rounded up to whole megabytes; the last takes the rest of the disk.
            Assert.Equal(new[] { 5121L << 20, (32L << 30) - (5121L << 20) }, parts.Select(p => p.GetProperty("Size").GetInt64()));
            Assert.Equal(new[] { "NTFS", "EXFAT" }, parts.Select(p => p.GetProperty("FileSystem").GetString()));
            Assert.Equal(new[] { "System", "Data" }, parts.Select(p => p.GetProperty("Label").GetString()));
            Assert.Equal("restored", File.ReadAllText(Path.Combine(root, "disk1", "part2", "a.txt")));
        }

        [Fact]
        public void DiskpartRefusalThrowsWithItsOutput()
        {
            StandIns.FreshDisks();
            // Only disks 0 and 1 exist, so select disk 7 fails; Assert.Throws matches the exact
            // type, so the failure must surface as a plain Exception carrying diskpart's output.
            var ex = Assert.Throws<Exception>(() => DiskManager.PartitionDisk(7, new Disk()));
            Assert.Contains("The disk you specified is not valid.", ex.Message);
        }
    }
}

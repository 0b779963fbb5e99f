using Telmetra.Data;
using Xunit;

namespace Telmetra.Tests
{
    public class DataTests
    {
        /// <summary>
        /// The tree as WizardWindow.LoadSnapshotData builds it: a disk node with volume children.
        /// </summary>
        [Fact]
        public void TickingPropagatesBetweenDiskAndVolumes()
        {
            var disk = new TreeViewModel { disk = new Disk { DiskNumber = 0 } };
            for (int i = 0; i < 2; i++)
                disk.Children.Add(new TreeViewModel { Parent = disk, volume = new Volume() });

            disk.IsChecked = true;
            Assert.All(disk.Children, v => Assert.True(v.IsChecked));

            disk.Children[0].IsChecked = false;
            // With one volume of two unticked, the disk is neither ticked nor unticked, so
            // IsChecked gives null; it turns false or true again only once both volumes agree.
            Assert.Null(disk.IsChecked);

            disk.Children[1].IsChecked = false;
            Assert.False(disk.IsChecked);

            disk.Children[0].IsChecked = true;
            disk.Children[1].IsChecked = true;
            Assert.True(disk.IsChecked);
        }

        [Fact]
        public void SizesAreFormattedInSteps_of1024()
        {
            Assert.Equal("512 B", Formaters.FormatSize(512));
            // 1536 / 1024 = 1.5 KB, and 21797418598 / 1024³ ≈ 20.30, written with one decimal as
            // 20.3 GB.
            Assert.Equal("1.5 KB", Formaters.FormatSize(1536));
            Assert.Equal("20.3 GB", Formaters.FormatSize(21797418598));
        }
    }
}

using Telmetra.Data;
using Telmetra.Lib;
using Xunit;

namespace Telmetra.Tests
{
    [Collection("stand-ins")]
    public class RestoreEngineTests
    {
        /// <summary>
        /// Created once by xUnit and shared by every test in the collection; DataDir is the store
        /// copy the service reads, which tests read to compare against or delete from.
        /// </summary>
        readonly StandIns m_StandIns;

        public RestoreEngineTests(StandIns standIns)
        {
            m_StandIns = standIns;
        }

        /// <summary>
        /// Ticks the chosen volumes in the wizard's tree, picks the targets, and runs the engine as
        /// RestoreWindow does: fields as in its Window_Loaded, then its timer until the restore ends.
        /// </summary>
        static async Task<(RestoreEngine Engine, List<RestoreEventArgs> Statuses)> Restore(int idBackup, string[] volumes, int[] targets)
        {
            var point = await StandIns.LoadRecoveryPoint(idBackup);
            // Builds one node per snapshot disk with a child per volume, each child linked to its
            // parent, mirroring the wizard's tree so selection is read the same way below.
            var tree = point.Record.Disks.Select(d =>
            {
                var node = new TreeViewModel { disk = d, Tag = d };
                node.Children.AddRange(d.Volumes.Select(v => new TreeViewModel { Parent = node, volume = v, Tag = v }));
                return node;
            }).ToList();
            foreach (TreeViewModel volume in tree.SelectMany(d => d.Children))
                volume.IsChecked = volumes.Contains(volume.volume.MountPoint);
            List<BasicDisk> systemDisks = DiskManager.GetSystemDisks();
            systemDisks.ForEach(d => d.Selected = targets.Contains(d.DiskNumber));
            // Target numbers at or past the count of real system disks are appended as selected
            // entries, e.g. targets {7} on a machine with two disks adds a disk 7 that diskpart is
            // then asked to use.
            systemDisks.AddRange(targets.Where(n => n >= systemDisks.Count).Select(n => new BasicDisk { DiskNumber = n, Selected = true }));

            var engine = new RestoreEngine();
            var statuses = new List<RestoreEventArgs>();
            // The handler locks because the engine may raise the event from its own thread while
            // the list is being filled.
            engine.UpdateStatus += e => { lock (statuses) statuses.Add(e); };
            var completed = new ManualResetEventSlim();
            engine.RestoreCompleted += e => completed.Set();
            // Initialize has to return 0 before any m_ field is assigned; otherwise the helper
            // stops with an assertion failure.
            Assert.Equal(0, engine.Initialize());
            engine.m_UserAuthToken = point.Token;
            engine.m_SnapshotRecord = point.Record;
            engine.m_SelectedMachine = point.Machine;
            // A disk is kept unless its IsChecked is exactly false, while a volume below is kept
            // only when exactly true.
            engine.m_SnashotDisks = tree.Where(d => d.IsChecked != false).Select(d => d.disk).ToList();
            engine.m_SystemDisks = systemDisks.Where(d => d.Selected).ToList();
            engine.m_RestoreVolumes = tree.SelectMany(d => d.Children).Where(v => v.IsChecked == true).Select(v => ((Volume)v.Tag).MountPoint).ToList();
            engine.m_BackupSession = point.Backup;
            engine.RunRestore();

            // Polls for at most 600 × 100 ms, about a minute, stopping early on completion or
            // Failed; progress is pushed only in CopyInitWait, as the window's timer does. A
            // timeout still returns, so the caller's state assertion reports it.
            for (int i = 0; i < 600 && !completed.IsSet && engine.m_RestoreThreadState != RestoreThreadState.Failed; i++)
            {
                if (engine.m_RestoreThreadState == RestoreThreadState.CopyInitWait)
                    engine.UpdateRecoveryProgress();
                Thread.Sleep(100);
            }
            return (engine, statuses);
        }

        [Fact]
        public async Task ChosenVolumesLandOnTheTargetPartitions()
        {
            string disks = StandIns.FreshDisks();

            // Backup 102 restores C:\ to disk 0 and E:\ to disk 1.
            var (engine, _) = await Restore(102, new[] { "C:\\", "E:\\" }, new[] { 0, 1 });

            Assert.Equal(RestoreThreadState.Completed, engine.m_RestoreThreadState);
            string source = Path.Combine(m_StandIns.DataDir, "office-pc", "2026-12-01");
            foreach (var (volume, partition) in new[] { ("c", "disk0/part1"), ("e", "disk1/part1") })
            {
                // Every file under a volume's source folder must reappear byte for byte at the
                // same relative path on its partition.
                foreach (string file in Directory.GetFiles(Path.Combine(source, volume), "*", SearchOption.AllDirectories))
                {
                    string restored = Path.Combine(disks, partition, Path.GetRelativePath(Path.Combine(source, volume), file));
                    Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(restored));
                }
            }
            // The second partition of disk 0 must stay empty, showing nothing spilled beyond the
            // chosen partition.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(disks, "disk0", "part2")));

            // C:\ holds system.ini, notes.txt and big.bin (3 parts), E:\ invoices.txt.
            Diags d = engine.GetDiags();
            Assert.Equal((4, 4, 4, 0, 0, 0), (d.FilesTotal, d.FilesReceived, d.FilesCopied, d.FilesRemaining, d.FilesNotFound, d.FilesReceiving));
            Assert.Equal((6, 6, 6, 0, 0, 0), (d.PartsTotal, d.PartsReceived, d.PartsCopied, d.PartsRemaining, d.PartsFaulty, d.ActiveDownloads));
        }

        [Fact]
        public async Task FileLostFromTheStoreIsCountedNotFoundAndTheRestCompletes()
        {
            string disks = StandIns.FreshDisks();
            // The file is removed from the service's store copy, so the engine asks for it and
            // cannot get it.
            File.Delete(Path.Combine(m_StandIns.DataDir, "office-pc", "2026-11-01", "c", "Users", "ann", "notes.txt"));

            var (engine, _) = await Restore(101, new[] { "C:\\" }, new[] { 0 });

            Assert.Equal(RestoreThreadState.Completed, engine.m_RestoreThreadState);
            Diags d = engine.GetDiags();
            // Of the two files, one is copied and one counted not found, and with none remaining
            // the restore still reaches Completed.
            Assert.Equal((2, 1, 1, 0), (d.FilesTotal, d.FilesCopied, d.FilesNotFound, d.FilesRemaining));
            Assert.Equal((2, 1, 1, 0), (d.PartsTotal, d.PartsCopied, d.PartsFaulty, d.PartsRemaining));
            Assert.True(File.Exists(Path.Combine(disks, "disk0", "part1", "Windows", "system.ini")));
        }

        [Fact]
        public async Task TargetRefusedByDiskpartFailsTheRestore()
        {
            StandIns.FreshDisks();

            // Disk 7 is not a real system disk, so it is added by the helper and refused when
            // diskpart runs; the restore must end Failed with that error as the last status.
            var (engine, statuses) = await Restore(101, new[] { "C:\\" }, new[] { 7 });

            Assert.Equal(RestoreThreadState.Failed, engine.m_RestoreThreadState);
            RestoreEventArgs last = statuses.Last();
            Assert.Equal(ErrorCode.Error, last.ErrorCode);
            Assert.Contains("The disk you specified is not valid.", last.Message);
        }
    }
}

using Telmetra.Data;
using Telmetra.Data.Api;
using Xunit;

namespace Telmetra.Tests
{
    [Collection("stand-ins")]
    public class ApiTests
    {
        [Fact]
        public async Task SignInListsComputersAndRecoveryPoints()
        {
            var auth = await new AuthClient().AuthenticateAsync(new AuthReq(StandIns.User, StandIns.Password));
            Assert.Equal("Ok", auth.Status);

            var client = new RwClient(auth.Token);
            var machines = await client.GetMachines();
            Assert.Equal(new[] { "OFFICE-PC", "HOME-LAPTOP" }, machines.Machines.Select(m => m.MachineName));

            var backups = await client.GetSnapshots(machines.Machines[0].ID_MAC);
            Assert.Equal(new[] { 101, 102 }, backups.Backups.Select(b => b.ID_BACKUP));
            Assert.Equal("2026-11-01 22:00", backups.Backups[0].BackupName);
            Assert.Empty((await client.GetSnapshots(machines.Machines[1].ID_MAC)).Backups);
        }

        [Fact]
        public async Task WrongPasswordOrTokenIsRefusedWith401()
        {
            // A refused sign-in comes back as a response with Status Error, code 401 and no token,
            // not as an exception.
            var auth = await new AuthClient().AuthenticateAsync(new AuthReq(StandIns.User, "wrong"));
            Assert.Equal("Error", auth.Status);
            Assert.Equal(401, auth.Error);
            Assert.Null(auth.Token);

            var machines = await new RwClient("forged").GetMachines();
            Assert.Equal(401, machines.Error);
        }

        [Fact]
        public async Task UnknownComputerAnswers404AndItsDatabaseDownloadThrows()
        {
            var auth = await new AuthClient().AuthenticateAsync(new AuthReq(StandIns.User, StandIns.Password));
            var client = new RwClient(auth.Token);
            Assert.Equal(404, (await client.GetSnapshots(99)).Error);
            // Unlike GetSnapshots, which returns the 404 in its response, the database download
            // throws HttpRequestException, so callers of the two must handle failure differently.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.GetSnapshotDb(99, 101, Path.GetTempFileName()));
        }

        [Fact]
        public async Task DownloadedSnapshotDatabaseHoldsTheStoresDisksAndTotals()
        {
            var auth = await new AuthClient().AuthenticateAsync(new AuthReq(StandIns.User, StandIns.Password));
            var client = new RwClient(auth.Token);
            // Each progress report is kept as (total, done, percent); the total is nullable, so a
            // download whose size is unknown could report null there.
            var progress = new List<(long? Total, long Done, int Percent)>();
            client.OnDownloadProgress += (total, done, percent) => progress.Add((total, done, percent));
            string path = Path.Combine(Directory.CreateTempSubdirectory("db").FullName, "imrec.db");

            await client.GetSnapshotDb(1, 101, path);

            long size = new FileInfo(path).Length;
            // The last report must give the written file's full size both as the total and as the
            // amount done, with 100 percent.
            Assert.Equal((size, size, 100), progress.Last());
            var db = new SnapshotDb();
            db.Open(path);
            SnapshotRecord record = db.GetSnapshotRecord();
            db.Close();
            // 101 holds four small files (123 bytes) in five folders: Windows, Users, Users/ann, Projects, 2025.
            Assert.Equal(4UL, record.TotalFiles);
            Assert.Equal(5, record.TotalFolders);
            Assert.Equal(123UL, record.TotalSize);
            Assert.Equal(new[] { 0, 1 }, record.Disks.Select(d => d.PartitionStyle));
            Assert.Equal(new[] { "C:\\", "D:\\" }, record.Disks[0].Volumes.Select(v => v.MountPoint));
            Assert.Equal("Archive", record.Disks[1].Volumes[0].Label);
            // 17179869184 is 16 << 30 bytes.
            Assert.Equal(17179869184UL, record.Disks[1].Volumes[0].Size);
        }
    }
}

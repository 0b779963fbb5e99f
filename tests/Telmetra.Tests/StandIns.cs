/*
 * Prepares the outside world the restore tests need: a private copy of the sample store, a service
 * process on a free loopback port, a 2.5 MiB file of seeded random bytes, and a PATH that finds
 * executables in the test output folder first. The service address and the disk folder travel
 * through process-wide state, so test parallelization is switched off for the whole assembly.
 * xUnit builds StandIns once for the collection declared at the end; tests call FreshDisks and
 * LoadRecoveryPoint, and Dispose kills the server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Telmetra.Data;
using Telmetra.Data.Api;
using Xunit;

// The stand-ins are shared through the process environment (DISKPART_ROOT, ApiConfig.ServerUrl).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telmetra.Tests
{
    /// <summary>
    /// Starts the service stand-in on a free loopback port over a temporary copy of its sample data, with a
    /// 2.5 MiB file made in C:\ of recovery point 102, and puts the diskpart stand-in on PATH.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string User = "demo", Password = "demo-pass";
        /// <summary>
        /// Copying keeps tests that delete files from changing the data in the build output.
        /// </summary>
        public readonly string DataDir = CopyToTemp(Path.Combine(AppContext.BaseDirectory, "data"));
        /// <summary>
        /// 5 &lt;&lt; 19 is 5 × 524,288 = 2,621,440 bytes.
        /// </summary>
        public readonly byte[] BigFile = new byte[5 << 19];
        readonly Process m_Server;

        public StandIns()
        {
            // Seed 7 makes the file's content the same on every run, so it can be compared after a
            // restore.
            new Random(7).NextBytes(BigFile);
            File.WriteAllBytes(Path.Combine(DataDir, "office-pc/2026-12-01/c/Users/ann/big.bin"), BigFile);
            Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            // Binding to port 0 lets the system pick a free port; the listener is stopped so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ApiConfig.ServerUrl = string.Format("http://127.0.0.1:{0}/", port);

            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
            foreach (string arg in new[] { "TelmetraServer.dll", "--urls", ApiConfig.ServerUrl, "--data", DataDir })
                info.ArgumentList.Add(arg);
            info.Environment["Logging__LogLevel__Default"] = "Warning";
            m_Server = Process.Start(info);
            // Retries the connection every 100 ms; once i reaches 300 the filter is false, so the
            // next SocketException escapes and fixture setup fails after about 30 seconds.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException) when (i < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// A fresh copy of the sample disks for the diskpart stand-in; returns its folder.
        /// </summary>
        public static string FreshDisks()
        {
            string root = Directory.CreateTempSubdirectory("disks").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "disks.json"), Path.Combine(root, "disks.json"));
            // Each call points DISKPART_ROOT at a new folder holding a fresh disks.json, replacing
            // the previous one.
            Environment.SetEnvironmentVariable("DISKPART_ROOT", root);
            return root;
        }

        /// <summary>
        /// Signs in and downloads the recovery point's snapshot database as the wizard does.
        /// </summary>
        public static async Task<(string Token, Machine Machine, BackupSession Backup, SnapshotRecord Record)> LoadRecoveryPoint(int idBackup)
        {
            var auth = await new AuthClient().AuthenticateAsync(new AuthReq(User, Password));
            var client = new RwClient(auth.Token);
            Machine machine = (await client.GetMachines()).Machines[0];
            // Single throws unless exactly one backup of the first machine has this id.
            BackupSession backup = (await client.GetSnapshots(machine.ID_MAC)).Backups.Single(b => b.ID_BACKUP == idBackup);
            // Each call downloads into its own new temporary folder, so repeated loads do not
            // overwrite one another.
            string path = Path.Combine(Directory.CreateTempSubdirectory("db").FullName, "imrec.db");
            await client.GetSnapshotDb(machine.ID_MAC, backup.ID_BACKUP, path);
            var db = new SnapshotDb();
            db.Open(path);
            SnapshotRecord record = db.GetSnapshotRecord();
            db.Close();
            return (auth.Token, machine, backup, record);
        }

        static string CopyToTemp(string source)
        {
            string target = Directory.CreateTempSubdirectory("store").FullName;
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started by dotnet, and the wait lets it exit
            // before the next step.
            m_Server.Kill(true);
            m_Server.WaitForExit();
        }
    }

    /// <summary>
    /// Binds the collection name used by the test class to this fixture.
    /// </summary>
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telmetra.Data;
using Telmetra.Data.Api;

namespace Telmetra.Lib
{
    /// <summary>
    /// Restores a recovery point onto this computer's disks: snapshot disk i is partitioned onto target
    /// disk i, the service prepares the chosen volumes, and their parts are downloaded, several at a time,
    /// and written by the copy thread into the new volumes' folders.
    /// </summary>
    public class RestoreEngine
    {
        const int PartsPerRequest = 64;
        const int MaxDownloads = 4;
        /// <summary>
        /// The queue holds at most this many parts. Adding to a full queue blocks, so downloads
        /// stall until the copy thread catches up.
        /// </summary>
        const int MaxQueuedParts = 64;

        public string m_UserAuthToken;
        public SnapshotRecord m_SnapshotRecord;
        public Machine m_SelectedMachine;
        public List<Disk> m_SnashotDisks;
        public List<BasicDisk> m_SystemDisks;
        public List<string> m_RestoreVolumes;
        public BackupSession m_BackupSession;

        public DateTime m_StartTime;
        /// <summary>
        /// The timer thread reads this without the lock; all writes go through SetState or Fail
        /// under m_Lock.
        /// </summary>
        public volatile RestoreThreadState m_RestoreThreadState = RestoreThreadState.Idle;
        public Thread RestoreThreadHandle;
        public Thread CopyThreadHandle;

        public event RestoreEventHandler UpdateStatus;
        public event RestoreEventHandler RestoreCompleted;

        readonly object m_Lock = new object();
        readonly Diags m_Diags = new Diags();
        readonly Dictionary<string, string> m_VolumeFolders = new Dictionary<string, string>();
        readonly Dictionary<string, FileProgress> m_Files = new Dictionary<string, FileProgress>();
        readonly ManualResetEventSlim m_Ready = new ManualResetEventSlim();
        readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        BlockingCollection<KeyValuePair<Part, byte[]>> m_Queue;
        RwClient m_Client;
        int m_IdRestore;
        int m_ProgressBusy;
        long m_BytesReceived;
        DateTime m_CopyStartTime;

        class FileProgress
        {
            public int PartsReceived;
            public long BytesReceived;
            public long BytesCopied;
            public bool NotFound;
        }

        /// <summary>
        /// Makes the queue between the downloads and the copy thread; -1 when memory runs out.
        /// </summary>
        public int Initialize()
        {
            try
            {
                m_Queue = new BlockingCollection<KeyValuePair<Part, byte[]>>(MaxQueuedParts);
            }
            catch (OutOfMemoryException)
            {
                return -1;
            }
            return 0;
        }

        public void RunRestore()
        {
            m_StartTime = DateTime.Now;
            m_Client = new RwClient(m_UserAuthToken);
            RestoreThreadHandle = new Thread(RestoreThread) { IsBackground = true, Name = "Restore" };
            RestoreThreadHandle.Start();
        }

        /// <summary>
        /// Called by RestoreWindow's timer while the service prepares the restore: reports its progress and,
        /// once it is ready, moves on to Copying. The question runs off the calling thread, and a call
        /// while one is still running does nothing.
        /// </summary>
        public void UpdateRecoveryProgress()
        {
            // The state is tested first, so the busy flag is taken only when the task below will
            // release it. Exchange returning 1 means a question is still running.
            if (m_RestoreThreadState != RestoreThreadState.CopyInitWait || Interlocked.Exchange(ref m_ProgressBusy, 1) == 1)
                return;

            Task.Run(async () =>
            {
                try
                {
                    ProgressResp resp = Check(await m_Client.GetRestoreProgress(m_IdRestore).ConfigureAwait(false));
                    Report("Preparing files", "The service is preparing your files, please wait", string.Format("{0}% prepared", resp.Progress), resp.Progress, -1);
                    if (resp.Ready)
                    {
                        lock (m_Lock)
                        {
                            // The totals are stored before the state moves on and m_Ready is set,
                            // so CopyFiles and GetDiags see them.
                            m_Diags.FilesTotal = resp.FilesTotal;
                            m_Diags.PartsTotal = resp.PartsTotal;
                        }
                        SetState(RestoreThreadState.Copying);
                        m_Ready.Set();
                    }
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
                finally
                {
                    // Releasing the flag in finally keeps a failed question from blocking the next
                    // timer tick.
                    Interlocked.Exchange(ref m_ProgressBusy, 0);
                }
            });
        }

        /// <summary>
        /// A consistent copy of the counters, with the remaining counts, times and speed worked out.
        /// </summary>
        public Diags GetDiags()
        {
            lock (m_Lock)
            {
                Diags d = m_Diags.Clone();
                DateTime now = DateTime.Now;
                d.FilesRemaining = d.FilesTotal - d.FilesCopied - d.FilesNotFound;
                d.PartsRemaining = d.PartsTotal - d.PartsCopied - d.PartsFaulty;
                d.TimeSpent = now - m_StartTime;
                long done = d.PartsCopied + d.PartsFaulty;
                // The time left is extrapolated from finished parts: 100 parts done in 50 s with
                // 300 remaining gives 150 s. TimeSpent also covers the disk and preparation
                // stages.
                d.TimeLeft = done > 0 ? TimeSpan.FromTicks((long)((double)d.TimeSpent.Ticks * d.PartsRemaining / done)) : TimeSpan.Zero;
                double seconds = (now - m_CopyStartTime).TotalSeconds;
                // Before copying starts, m_CopyStartTime is default and the speed shows 0. For
                // example, 50 MB received in 10 s gives 5 MB/s.
                d.DownloadSpeed = Formaters.FormatSize(m_CopyStartTime != default(DateTime) && seconds > 0 ? (long)(m_BytesReceived / seconds) : 0) + "/s";
                return d;
            }
        }

        void RestoreThread()
        {
            try
            {
                PrepareDisks();

                SetState(RestoreThreadState.CopyInit);
                Report("Preparing files", "Sending the restore request, please wait", "", -1, -1);
                // Only volumes that got a folder in PrepareDisks are requested, so volumes on
                // unpaired snapshot disks are dropped.
                List<string> volumes = m_RestoreVolumes.Where(m_VolumeFolders.ContainsKey).ToList();
                m_IdRestore = Check(m_Client.StartRestore(m_SelectedMachine.ID_MAC, m_BackupSession.ID_BACKUP, volumes).GetAwaiter().GetResult()).ID_RESTORE;

                SetState(RestoreThreadState.CopyInitWait);
                // Fail cancels the token, and this wait then throws into the catch below; Fail
                // ignores that second call.
                m_Ready.Wait(m_Cancel.Token);

                CopyFiles();

                // Downloads and the copy thread catch their own failures, so CopyFiles may return
                // normally after a failure; this check keeps Completed from being reported.
                m_Cancel.Token.ThrowIfCancellationRequested();
                SetState(RestoreThreadState.Completed);
                RestoreCompleted?.Invoke(new RestoreEventArgs { ErrorCode = ErrorCode.OK, Title = "Restore Completed", ProgressProc = 100, ProgressFile = -1, Object = GetDiags() });
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        /// <summary>
        /// Snapshot disk i onto target disk i, for as many pairs as both lists hold; each snapshot volume's
        /// mount point gets the folder of its new partition.
        /// </summary>
        void PrepareDisks()
        {
            SetState(RestoreThreadState.PrepareDisks);
            // Extra disks on either side are left untouched.
            int pairs = Math.Min(m_SnashotDisks.Count, m_SystemDisks.Count);
            for (int i = 0; i < pairs; i++)
            {
                Disk source = m_SnashotDisks[i];
                BasicDisk target = m_SystemDisks[i];
                Report("Preparing disks", string.Format("Partitioning hard disk {0} {1}", target.DiskNumber, target.Model), string.Format("Disk {0} of {1}", i + 1, pairs), i * 100 / pairs, -1);
                List<string> folders = DiskManager.PartitionDisk(target.DiskNumber, source);
                for (int v = 0; v < source.Volumes.Count; v++)
                    m_VolumeFolders[source.Volumes[v].MountPoint] = folders[v];
            }
        }

        /// <summary>
        /// Asks for the parts in batches and downloads them, at most MaxDownloads at a time, handing each
        /// received part to the copy thread; returns when every part is copied or failed.
        /// </summary>
        void CopyFiles()
        {
            m_CopyStartTime = DateTime.Now;
            CopyThreadHandle = new Thread(CopyThread) { IsBackground = true, Name = "Copy" };
            CopyThreadHandle.Start();

            var downloads = new List<Task>();
            using (var slots = new SemaphoreSlim(MaxDownloads))
            {
                while (true)
                {
                    // Batches are requested until the service returns an empty one. Every part it
                    // returns is downloaded, even one it has returned before.
                    List<Part> parts = Check(m_Client.GetParts(m_IdRestore, PartsPerRequest).GetAwaiter().GetResult()).Parts;
                    lock (m_Lock)
                        m_Diags.LastRespPartCount = parts.Count;
                    if (parts.Count == 0)
                        break;
                    foreach (Part part in parts)
                    {
                        // A slot is taken before each download starts and is freed in Download's
                        // finally, so at most MaxDownloads run at once. Cancellation throws here
                        // and ends the loop.
                        slots.Wait(m_Cancel.Token);
                        downloads.Add(Download(part, slots));
                    }
                }
                // All downloads must have queued their parts before CompleteAdding, because Add
                // throws after it.
                Task.WaitAll(downloads.ToArray());
            }
            m_Queue.CompleteAdding();
            // CopyFiles returns only after every queued part is written.
            CopyThreadHandle.Join();
        }

        async Task Download(Part part, SemaphoreSlim slots)
        {
            lock (m_Lock)
                m_Diags.ActiveDownloads++;
            try
            {
                byte[] data = await m_Client.GetPart(m_IdRestore, part.ID_PART).ConfigureAwait(false);
                lock (m_Lock)
                {
                    FileProgress file = FileOf(part);
                    // A null body counts the part as faulty and is never queued. Its file is
                    // marked not found once, and it leaves the receiving count if it was in it.
                    if (data == null)
                    {
                        m_Diags.PartsFaulty++;
                        if (!file.NotFound)
                        {
                            file.NotFound = true;
                            m_Diags.FilesNotFound++;
                            if (file.PartsReceived > 0)
                                m_Diags.FilesReceiving--;
                        }
                    }
                    else
                    {
                        m_Diags.PartsReceived++;
                        m_BytesReceived += data.Length;
                        file.BytesReceived += data.Length;
                        // The post-increment makes first true only for the file's first received
                        // part.
                        bool first = file.PartsReceived++ == 0;
                        // For a 3 MiB file in 1 MiB parts, the first part adds one to
                        // FilesReceiving, and the third subtracts one and adds one to
                        // FilesReceived. A one-part file is complete at once and is never counted
                        // as receiving.
                        bool complete = file.BytesReceived == part.FileSize;
                        if (!file.NotFound)
                        {
                            if (first && !complete)
                                m_Diags.FilesReceiving++;
                            if (!first && complete)
                                m_Diags.FilesReceiving--;
                            if (complete)
                                m_Diags.FilesReceived++;
                        }
                    }
                }
                if (data != null)
                    m_Queue.Add(new KeyValuePair<Part, byte[]>(part, data), m_Cancel.Token);
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
            finally
            {
                lock (m_Lock)
                    m_Diags.ActiveDownloads--;
                // The slot is released even when the download fails, so the CopyFiles loop cannot
                // wait forever.
                slots.Release();
            }
        }

        /// <summary>
        /// Writes each received part at its offset into the file under its volume's folder.
        /// </summary>
        void CopyThread()
        {
            try
            {
                foreach (KeyValuePair<Part, byte[]> item in m_Queue.GetConsumingEnumerable(m_Cancel.Token))
                {
                    Part part = item.Key;
                    // The service's paths use '/'. A mount point without a folder throws, and the
                    // restore fails.
                    string path = Path.Combine(m_VolumeFolders[part.MountPoint], part.Path.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // OpenOrCreate without truncation lets parallel parts of one file arrive in
                    // any order and each land at its own offset.
                    using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        stream.Position = part.Offset;
                        stream.Write(item.Value, 0, item.Value.Length);
                    }

                    int progressFile, progressProc;
                    string files;
                    lock (m_Lock)
                    {
                        FileProgress file = FileOf(part);
                        file.BytesCopied += item.Value.Length;
                        m_Diags.PartsCopied++;
                        // A file counts as copied once its copied bytes reach its size. Files with
                        // a missing part never count.
                        if (!file.NotFound && file.BytesCopied == part.FileSize)
                            m_Diags.FilesCopied++;
                        // For example, 2 MiB copied of 4 MiB gives 50. A zero-size file shows 100.
                        progressFile = part.FileSize > 0 ? (int)(file.BytesCopied * 100 / part.FileSize) : 100;
                        // Faulty parts count as done, so the total can reach 100 while some files
                        // are missing.
                        progressProc = m_Diags.PartsTotal > 0 ? (int)((m_Diags.PartsCopied + m_Diags.PartsFaulty) * 100 / m_Diags.PartsTotal) : 100;
                        files = string.Format("{0:N0} of {1:N0} files restored", m_Diags.FilesCopied, m_Diags.FilesTotal);
                    }
                    // Reporting happens outside the lock, because event handlers run on this
                    // thread.
                    Report("Restoring files", "Restoring your files, please wait", files, progressProc, progressFile,
                        part.MountPoint + part.Path.Replace('/', '\\'), GetDiags());
                }
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        FileProgress FileOf(Part part)
        {
            string key = part.MountPoint + "|" + part.Path;
            if (!m_Files.TryGetValue(key, out FileProgress file))
                m_Files[key] = file = new FileProgress();
            return file;
        }

        static T Check<T>(T resp) where T : ApiResp
        {
            // Any status other than "Ok" throws, and the restore then ends through Fail.
            if (resp.Status != "Ok")
                throw new Exception(string.Format("Error {0}: {1}", resp.Error, resp.ErrorMessage));
            return resp;
        }

        /// <summary>
        /// Moves to the next stage unless the restore has failed meanwhile.
        /// </summary>
        void SetState(RestoreThreadState state)
        {
            lock (m_Lock)
            {
                // Failed is final; a stage change that arrives later from another thread cannot
                // overwrite it.
                if (m_RestoreThreadState != RestoreThreadState.Failed)
                    m_RestoreThreadState = state;
            }
        }

        /// <summary>
        /// The first failure ends the restore: the state becomes Failed, the other threads stop, and
        /// UpdateStatus tells the message.
        /// </summary>
        void Fail(Exception ex)
        {
            lock (m_Lock)
            {
                // Only the first failure is reported. Later ones, including the cancellations this
                // one causes, are dropped.
                if (m_RestoreThreadState == RestoreThreadState.Failed)
                    return;
                m_RestoreThreadState = RestoreThreadState.Failed;
            }
            // Cancel runs its callbacks synchronously, so it is called after the lock is released.
            m_Cancel.Cancel();
            UpdateStatus?.Invoke(new RestoreEventArgs { ErrorCode = ErrorCode.Error, Title = "Restore Failed", Message = ex.Message, ProgressProc = 0, ProgressFile = -1 });
        }

        void Report(string title, string message, string message2, int progressProc, int progressFile, string messageFile = null, Diags diags = null)
        {
            UpdateStatus?.Invoke(new RestoreEventArgs
            {
                ErrorCode = ErrorCode.OK,
                Title = title,
                Message = message,
                Message2 = message2,
                MessageFile = messageFile,
                ProgressProc = progressProc,
                ProgressFile = progressFile,
                Object = diags,
            });
        }
    }
}

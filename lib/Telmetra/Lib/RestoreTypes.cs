using System;

namespace Telmetra.Lib
{
    /// <summary>
    /// The stages of a restore, in the order they run; RestoreWindow compares them by that order.
    /// </summary>
    public enum RestoreThreadState
    {
        Idle,
        PrepareDisks,
        CopyInit,
        CopyInitWait,
        Copying,
        Completed,
        Failed,
    }

    public enum ErrorCode
    {
        OK,
        Error,
    }

    public delegate void RestoreEventHandler(RestoreEventArgs e);

    /// <summary>
    /// A status of the restore. ProgressProc below 0 is indeterminate, ProgressFile below 0 hides the file
    /// bar; Object holds a Diags while copying.
    /// </summary>
    public class RestoreEventArgs : EventArgs
    {
        public ErrorCode ErrorCode { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Message2 { get; set; }
        public string MessageFile { get; set; }
        public int ProgressProc { get; set; }
        public int ProgressFile { get; set; }
        public object Object { get; set; }
    }

    /// <summary>
    /// The counters of the copy stage. A file is receiving when some of its parts are received but not
    /// all; a file or part is not found when the service no longer has its data.
    /// </summary>
    public class Diags
    {
        public long FilesTotal { get; set; }
        public long FilesReceiving { get; set; }
        public long FilesReceived { get; set; }
        public long FilesCopied { get; set; }
        public long FilesRemaining { get; set; }
        public long FilesNotFound { get; set; }
        public long PartsTotal { get; set; }
        public long PartsReceived { get; set; }
        public long PartsCopied { get; set; }
        public long PartsFaulty { get; set; }
        public long PartsRemaining { get; set; }
        public int ActiveDownloads { get; set; }
        public string DownloadSpeed { get; set; }
        public int LastRespPartCount { get; set; }
        public TimeSpan TimeSpent { get; set; }
        public TimeSpan TimeLeft { get; set; }

        internal Diags Clone()
        {
            return (Diags)MemberwiseClone();
        }
    }
}

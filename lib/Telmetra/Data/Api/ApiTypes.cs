using System.Collections.Generic;

namespace Telmetra.Data.Api
{
    /// <summary>
    /// The common part of every answer: Status is "Ok" or "Error", with Error and ErrorMessage set on
    /// an error (401 for a wrong password or token, 404 for an unknown computer, recovery point or restore).
    /// </summary>
    public class ApiResp
    {
        public string Status { get; set; }
        public int Error { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class AuthResp : ApiResp
    {
        public string Token { get; set; }
    }

    public class MachinesResp : ApiResp
    {
        public List<Machine> Machines { get; set; }
    }

    public class BackupsResp : ApiResp
    {
        public List<BackupSession> Backups { get; set; }
    }

    public class RestoreResp : ApiResp
    {
        public int ID_RESTORE { get; set; }
    }

    public class ProgressResp : ApiResp
    {
        public int Progress { get; set; }
        public bool Ready { get; set; }
        public long FilesTotal { get; set; }
        public long PartsTotal { get; set; }
    }

    public class PartsResp : ApiResp
    {
        public List<Part> Parts { get; set; }
    }

    public class AuthReq
    {
        public AuthReq(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// A computer of the signed-in user.
    /// </summary>
    public class Machine
    {
        public int ID_MAC { get; set; }
        public string MachineName { get; set; }
    }

    /// <summary>
    /// A recovery point of a computer.
    /// </summary>
    public class BackupSession
    {
        public int ID_BACKUP { get; set; }
        public string BackupName { get; set; }
    }

    /// <summary>
    /// A piece of a restored file: Size bytes at Offset of the file at Path (relative to the volume,
    /// with / separators). A file is cut into parts of at most 1 MiB; an empty file has one part of size 0.
    /// </summary>
    public class Part
    {
        public int ID_PART { get; set; }
        public string MountPoint { get; set; }
        public string Path { get; set; }
        public long FileSize { get; set; }
        public long Offset { get; set; }
        public int Size { get; set; }
    }
}

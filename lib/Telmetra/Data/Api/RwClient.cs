using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telmetra.Data.Api
{
    public delegate void DownloadProgressDelegate(long? totalSize, long sizeDone, int percentProg);

    /// <summary>
    /// The calls of a signed-in user: computers, recovery points, the snapshot database and the restore.
    /// </summary>
    public class RwClient : ApiClient
    {
        public event DownloadProgressDelegate OnDownloadProgress;

        public RwClient(string token) : base(token)
        {
        }

        public Task<MachinesResp> GetMachines()
        {
            return CallAsync<MachinesResp>(HttpMethod.Get, "api/machines");
        }

        public Task<BackupsResp> GetSnapshots(int idMac)
        {
            return CallAsync<BackupsResp>(HttpMethod.Get, string.Format("api/machines/{0}/backups", idMac));
        }

        /// <summary>
        /// Streams the recovery point's snapshot database to savePath, reporting progress as it goes;
        /// an HTTP error throws.
        /// </summary>
        public async Task GetSnapshotDb(int idMac, int idBackup, string savePath)
        {
            string path = string.Format("api/machines/{0}/backups/{1}/db", idMac, idBackup);
            using (var response = await SendAsync(HttpMethod.Get, path).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? totalSize = response.Content.Headers.ContentLength;
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = File.Create(savePath))
                {
                    var buffer = new byte[81920];
                    long sizeDone = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        sizeDone += read;
                        int percent = totalSize > 0 ? (int)(sizeDone * 100 / totalSize.Value) : 0;
                        OnDownloadProgress?.Invoke(totalSize, sizeDone, percent);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the service to prepare the restore of the given volumes (mount points) of a recovery point.
        /// </summary>
        public Task<RestoreResp> StartRestore(int idMac, int idBackup, List<string> volumes)
        {
            return CallAsync<RestoreResp>(HttpMethod.Post, "api/restore", new { ID_MAC = idMac, ID_BACKUP = idBackup, Volumes = volumes });
        }

        public Task<ProgressResp> GetRestoreProgress(int idRestore)
        {
            return CallAsync<ProgressResp>(HttpMethod.Get, string.Format("api/restore/{0}", idRestore));
        }

        /// <summary>
        /// The next at most max parts not handed out yet; empty when all were.
        /// </summary>
        public Task<PartsResp> GetParts(int idRestore, int max)
        {
            return CallAsync<PartsResp>(HttpMethod.Get, string.Format("api/restore/{0}/parts?max={1}", idRestore, max));
        }

        /// <summary>
        /// The part's bytes; null when its data is missing from the store (404).
        /// </summary>
        public async Task<byte[]> GetPart(int idRestore, int idPart)
        {
            using (var response = await SendAsync(HttpMethod.Get, string.Format("api/restore/{0}/parts/{1}", idRestore, idPart)).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }
    }
}

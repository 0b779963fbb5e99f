using Microsoft.Data.Sqlite;
using System.Collections.Generic;

namespace Telmetra.Data
{
    /// <summary>
    /// Reads a recovery point's snapshot database (schema: SnapshotDb.sql) downloaded from the service.
    /// </summary>
    public class SnapshotDb
    {
        SqliteConnection m_Connection;

        /// <summary>
        /// Pooling is off so that Close releases the file and the next download may replace it.
        /// </summary>
        public void Open(string path)
        {
            // ReadOnly mode never writes the file, and opening a path that does not exist fails
            // instead of creating an empty database.
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            m_Connection = new SqliteConnection(builder.ToString());
            m_Connection.Open();
        }

        /// <summary>
        /// The totals with the disks in ID_DISK order and their volumes in ID_VOLUME order; null when the
        /// file holds no Snapshot row.
        /// </summary>
        public SnapshotRecord GetSnapshotRecord()
        {
            // The record is built before the Snapshot query, but a file without a Snapshot row
            // still gives null and not an empty record.
            var record = new SnapshotRecord();
            using (var cmd = m_Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT TotalFiles, TotalFolders, TotalSize FROM Snapshot LIMIT 1";
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    // SQLite integers come back as signed 64-bit values and are cast to the
                    // unsigned fields.
                    record.TotalFiles = (ulong)reader.GetInt64(0);
                    record.TotalFolders = reader.GetInt64(1);
                    record.TotalSize = (ulong)reader.GetInt64(2);
                }
            }

            // The disk ids are kept in the same order as record.Disks, so index i names the same
            // disk in both lists; the volume pass below depends on this.
            var diskIds = new List<long>();
            using (var cmd = m_Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT ID_DISK, DiskNumber, Model, Size, PartitionStyle FROM Disk ORDER BY ID_DISK";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        diskIds.Add(reader.GetInt64(0));
                        // Only Model may be NULL here; a NULL in any other column makes its getter
                        // throw.
                        record.Disks.Add(new Disk
                        {
                            DiskNumber = reader.GetInt32(1),
                            Model = reader.IsDBNull(2) ? null : reader.GetString(2),
                            Size = (ulong)reader.GetInt64(3),
                            PartitionStyle = reader.GetInt32(4),
                        });
                    }
                }
            }

            // Runs one query per disk, after the disk reader is disposed, and adds each disk's
            // volumes at the same index i.
            for (int i = 0; i < diskIds.Count; i++)
            {
                using (var cmd = m_Connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT MountPoint, Label, FileSystem, Size FROM Volume WHERE ID_DISK = $disk ORDER BY ID_VOLUME";
                    cmd.Parameters.AddWithValue("$disk", diskIds[i]);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // MountPoint and Size must not be NULL; Label and FileSystem may be.
                            record.Disks[i].Volumes.Add(new Volume
                            {
                                MountPoint = reader.GetString(0),
                                Label = reader.IsDBNull(1) ? null : reader.GetString(1),
                                FileSystem = reader.IsDBNull(2) ? null : reader.GetString(2),
                                Size = (ulong)reader.GetInt64(3),
                            });
                        }
                    }
                }
            }
            return record;
        }

        public void Close()
        {
            // Calling this before Open or twice does nothing, because the connection is cleared
            // after it is disposed.
            m_Connection?.Dispose();
            m_Connection = null;
        }
    }
}

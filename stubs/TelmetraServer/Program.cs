// Stand-in for the Telmetra backup service, which can't be had here: sign-in, the user's computers and
// recovery points, each recovery point's snapshot database and the restore's parts, over the data folder
// given by --data (default: data/ beside the program). store.json there holds the users, their computers
// and recovery points; the backed-up files lie under <backup Folder>/<volume Folder>/.
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

const int PartSize = 1 << 20;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

string dataDir = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(Path.Combine(dataDir, "store.json")));
var tokens = new ConcurrentDictionary<string, User>();
var restores = new ConcurrentDictionary<int, Restore>();
int lastRestore = 0;

// What was backed up: each volume's files and folders, catalogued once at start.
foreach (var backup in store.Users.SelectMany(u => u.Machines).SelectMany(m => m.Backups))
{
    foreach (var volume in backup.Disks.SelectMany(d => d.Volumes))
    {
        string folder = Path.Combine(dataDir, backup.Folder, volume.Folder);
        var files = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories);
        volume.Files = files.Select(f => new CatalogFile(Path.GetRelativePath(folder, f.FullName).Replace('\\', '/'), f.Length, f.FullName))
            .OrderBy(f => f.Path, StringComparer.Ordinal).ToList();
        volume.Folders = Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).Length;
    }
}

IResult Error(int code, string message) => Results.Json(new { Status = "Error", Error = code, ErrorMessage = message }, statusCode: code);

// Every call but the sign-in carries a token made at sign-in.
app.Use(async (context, next) =>
{
    if (context.Request.Path != "/api/auth")
    {
        string auth = context.Request.Headers.Authorization;
        if (auth == null || !auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out User user))
        {
            await Error(401, "Invalid or expired token").ExecuteAsync(context);
            return;
        }
        context.Items["user"] = user;
    }
    await next();
});

Backup FindBackup(HttpContext context, int idMac, int idBackup) =>
    ((User)context.Items["user"]).Machines.FirstOrDefault(m => m.ID_MAC == idMac)?.Backups.FirstOrDefault(b => b.ID_BACKUP == idBackup);

Restore FindRestore(HttpContext context, int id) =>
    restores.TryGetValue(id, out Restore restore) && restore.User == context.Items["user"] ? restore : null;

app.MapPost("/api/auth", (AuthBody body) =>
{
    User user = store.Users.FirstOrDefault(u => u.Username == body.Username && u.Password == body.Password);
    if (user == null)
        return Error(401, "Wrong username or password");
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = user;
    return Results.Json(new { Status = "Ok", Token = token });
});

app.MapGet("/api/machines", (HttpContext context) =>
    Results.Json(new { Status = "Ok", Machines = ((User)context.Items["user"]).Machines.Select(m => new { m.ID_MAC, m.MachineName }) }));

app.MapGet("/api/machines/{idMac}/backups", (HttpContext context, int idMac) =>
{
    Machine machine = ((User)context.Items["user"]).Machines.FirstOrDefault(m => m.ID_MAC == idMac);
    if (machine == null)
        return Error(404, "Unknown computer");
    return Results.Json(new { Status = "Ok", Backups = machine.Backups.Select(b => new { b.ID_BACKUP, b.BackupName }) });
});

// The recovery point's snapshot database, written with lib/Telmetra/Data/SnapshotDb.sql from the catalogue.
app.MapGet("/api/machines/{idMac}/backups/{idBackup}/db", (HttpContext context, int idMac, int idBackup) =>
{
    Backup backup = FindBackup(context, idMac, idBackup);
    if (backup == null)
        return Error(404, "Unknown recovery point");

    string file = Path.GetTempFileName();
    using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
    {
        db.Open();
        using (var schema = new StreamReader(typeof(Store).Assembly.GetManifestResourceStream("SnapshotDb.sql")))
            Execute(db, schema.ReadToEnd());
        var volumes = backup.Disks.SelectMany(d => d.Volumes).ToList();
        Execute(db, "INSERT INTO Snapshot (TotalFiles, TotalFolders, TotalSize) VALUES ($files, $folders, $size)",
            ("$files", volumes.Sum(v => v.Files.Count)), ("$folders", volumes.Sum(v => v.Folders)), ("$size", volumes.Sum(v => v.Files.Sum(f => f.Size))));
        foreach (var disk in backup.Disks)
        {
            long idDisk = (long)Execute(db, "INSERT INTO Disk (DiskNumber, Model, Size, PartitionStyle) VALUES ($number, $model, $size, $style); SELECT last_insert_rowid()",
                ("$number", disk.DiskNumber), ("$model", disk.Model), ("$size", disk.Size), ("$style", disk.PartitionStyle));
            foreach (var volume in disk.Volumes)
            {
                Execute(db, "INSERT INTO Volume (ID_DISK, MountPoint, Label, FileSystem, Size) VALUES ($disk, $mount, $label, $fs, $size)",
                    ("$disk", idDisk), ("$mount", volume.MountPoint), ("$label", volume.Label), ("$fs", volume.FileSystem), ("$size", volume.Size));
            }
        }
    }
    byte[] bytes = File.ReadAllBytes(file);
    File.Delete(file);
    return Results.File(bytes, "application/octet-stream");
});

// Prepares a restore of the asked volumes: their catalogued files are cut into parts in the background.
app.MapPost("/api/restore", (HttpContext context, RestoreBody body) =>
{
    Backup backup = FindBackup(context, body.ID_MAC, body.ID_BACKUP);
    if (backup == null)
        return Error(404, "Unknown computer or recovery point");

    var restore = new Restore { User = (User)context.Items["user"] };
    var files = backup.Disks.SelectMany(d => d.Volumes).Where(v => body.Volumes.Contains(v.MountPoint))
        .SelectMany(v => v.Files.Select(f => (v.MountPoint, File: f))).ToList();
    int id = Interlocked.Increment(ref lastRestore);
    restores[id] = restore;
    Task.Run(() =>
    {
        for (int i = 0; i < files.Count; i++)
        {
            var (mountPoint, file) = files[i];
            long offset = 0;
            do
            {
                int size = (int)Math.Min(PartSize, file.Size - offset);
                lock (restore)
                    restore.Parts.Add(new PartInfo(restore.Parts.Count + 1, mountPoint, file.Path, file.Size, offset, size, file.Source));
                offset += size;
            } while (offset < file.Size);
            restore.Progress = (i + 1) * 100 / files.Count;
        }
        restore.FilesTotal = files.Count;
        restore.Progress = 100;
        restore.Ready = true;
    });
    return Results.Json(new { Status = "Ok", ID_RESTORE = id });
});

app.MapGet("/api/restore/{id}", (HttpContext context, int id) =>
{
    Restore restore = FindRestore(context, id);
    if (restore == null)
        return Error(404, "Unknown restore");
    return Results.Json(new { Status = "Ok", restore.Progress, restore.Ready, restore.FilesTotal, PartsTotal = restore.Ready ? restore.Parts.Count : 0 });
});

// The next at most max parts not handed out yet.
app.MapGet("/api/restore/{id}/parts", (HttpContext context, int id, int max) =>
{
    Restore restore = FindRestore(context, id);
    if (restore == null)
        return Error(404, "Unknown restore");
    lock (restore)
    {
        var parts = restore.Ready ? restore.Parts.Skip(restore.HandedOut).Take(max).ToList() : new List<PartInfo>();
        restore.HandedOut += parts.Count;
        return Results.Json(new { Status = "Ok", Parts = parts });
    }
});

// A part's bytes, read from the store now: a file lost since start answers 404.
app.MapGet("/api/restore/{id}/parts/{idPart}", (HttpContext context, int id, int idPart) =>
{
    Restore restore = FindRestore(context, id);
    PartInfo part = restore == null || !restore.Ready ? null : restore.Parts.ElementAtOrDefault(idPart - 1);
    if (part == null || !File.Exists(part.Source))
        return Error(404, "Part not found");
    var bytes = new byte[part.Size];
    using (var stream = File.OpenRead(part.Source))
    {
        stream.Position = part.Offset;
        stream.ReadExactly(bytes);
    }
    return Results.File(bytes, "application/octet-stream");
});

app.Run();

static object Execute(SqliteConnection db, string sql, params (string Name, object Value)[] values)
{
    using var command = db.CreateCommand();
    command.CommandText = sql;
    foreach (var (name, value) in values)
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    return command.ExecuteScalar();
}

record AuthBody(string Username, string Password);
record RestoreBody(int ID_MAC, int ID_BACKUP, List<string> Volumes);
record CatalogFile(string Path, long Size, string Source);
record PartInfo(int ID_PART, string MountPoint, string Path, long FileSize, long Offset, int Size, [property: JsonIgnore] string Source);

class Store { public List<User> Users { get; set; } }
class User
{
    public string Username { get; set; }
    public string Password { get; set; }
    public List<Machine> Machines { get; set; }
}
class Machine
{
    public int ID_MAC { get; set; }
    public string MachineName { get; set; }
    public List<Backup> Backups { get; set; }
}
class Backup
{
    public int ID_BACKUP { get; set; }
    public string BackupName { get; set; }
    public string Folder { get; set; }
    public List<StoreDisk> Disks { get; set; }
}
class StoreDisk
{
    public int DiskNumber { get; set; }
    public string Model { get; set; }
    public long Size { get; set; }
    public int PartitionStyle { get; set; }
    public List<StoreVolume> Volumes { get; set; }
}
class StoreVolume
{
    public string MountPoint { get; set; }
    public string Label { get; set; }
    public string FileSystem { get; set; }
    public long Size { get; set; }
    public string Folder { get; set; }
    public List<CatalogFile> Files;
    public int Folders;
}
class Restore
{
    public User User;
    public List<PartInfo> Parts = new();
    public volatile int Progress;
    public volatile bool Ready;
    public int FilesTotal;
    public int HandedOut;
}

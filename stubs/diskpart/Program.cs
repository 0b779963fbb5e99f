// Stand-in for Windows' diskpart.exe, for running the recovery console's disk work off Windows.
// Runs `diskpart /s <script>` over disks kept in the folder named by DISKPART_ROOT: disks.json there
// lists the disks, and partition K of disk N keeps its files in disk<N>/part<K>/. A mount point made by
// `assign mount=` is a symbolic link to that folder. Output and errors follow what Windows prints.
using System.Text.Json;
using System.Text.RegularExpressions;

string root = Environment.GetEnvironmentVariable("DISKPART_ROOT");
if (args.Length != 2 || args[0].ToLowerInvariant() != "/s" || string.IsNullOrEmpty(root))
{
    Console.WriteLine("Usage: diskpart /s <script file>, with DISKPART_ROOT naming the disks' folder.");
    return 1;
}

string disksFile = Path.Combine(root, "disks.json");
var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
var disks = JsonSerializer.Deserialize<List<DiskInfo>>(File.ReadAllText(disksFile), jsonOptions);
int selectedDisk = -1, selectedPart = -1;

Console.WriteLine();
Console.WriteLine("DiskPart (stand-in)");
Console.WriteLine();
try
{
    foreach (string rawLine in File.ReadAllLines(args[1]))
    {
        string line = rawLine.Trim();
        if (line.Length == 0 || line.StartsWith("rem", StringComparison.OrdinalIgnoreCase))
            continue;
        string error = Run(line);
        Console.WriteLine();
        if (error != null)
        {
            Console.WriteLine(error);
            return 1;
        }
    }
    return 0;
}
finally
{
    File.WriteAllText(disksFile, JsonSerializer.Serialize(disks, jsonOptions));
}

// Runs one command, printing what it prints; returns the error message when it fails.
string Run(string line)
{
    string[] words = line.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var options = Regex.Matches(line, "(\\w+)=(\"([^\"]*)\"|\\S+)").ToDictionary(
        m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value);
    // Commands are matched only by their full first two words; Windows' diskpart also accepts
    // abbreviations such as sel disk or cre par pri, which this stub does not recognise.
    string command = string.Join(' ', words.Take(2));

    if (command == "list disk")
    {
        Console.WriteLine("  Disk ###  Status         Size     Free     Dyn  Gpt");
        Console.WriteLine("  --------  -------------  -------  -------  ---  ---");
        for (int n = 0; n < disks.Count; n++)
        {
            Console.WriteLine("{0} Disk {1,-3}  Online         {2,7}  {3,7}       {4}", n == selectedDisk ? "*" : " ", n,
                SizeText(disks[n].Size), SizeText(Free(disks[n])), disks[n].Gpt ? " * " : "   ");
        }
        return null;
    }
    if (command == "select disk")
    {
        if (words.Length < 3 || !int.TryParse(words[2], out int n) || n < 0 || n >= disks.Count)
            return "The disk you specified is not valid.";
        selectedDisk = n;
        selectedPart = -1;
        Console.WriteLine("Disk {0} is now the selected disk.", n);
        return null;
    }
    if (selectedDisk < 0)
        return "There is no disk selected. Please select a disk and try again.";
    DiskInfo disk = disks[selectedDisk];

    // Prints only four lines; Windows' diskpart also prints further fields and a table of the
    // disk's volumes.
    if (command == "detail disk")
    {
        Console.WriteLine(disk.Model);
        Console.WriteLine("Disk ID: {0:X8}", 0x7E1A0000 + selectedDisk);
        Console.WriteLine("Type   : {0}", disk.Type);
        Console.WriteLine("Status : Online");
        return null;
    }
    if (command == "clean")
    {
        disk.Partitions.Clear();
        selectedPart = -1;
        string folder = Path.Combine(root, "disk" + selectedDisk);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Console.WriteLine("DiskPart succeeded in cleaning the disk.");
        return null;
    }
    // Converts whatever the disk holds; Windows' diskpart refuses to convert a disk that still has
    // partitions, so scripts for it run clean first.
    if (command == "convert mbr" || command == "convert gpt")
    {
        disk.Gpt = words[1] == "gpt";
        Console.WriteLine("DiskPart successfully converted the selected disk to {0} format.", words[1].ToUpperInvariant());
        return null;
    }
    if (command == "create partition" && words.Length > 2 && words[2] == "primary")
    {
        long free = Free(disk);
        long size = options.TryGetValue("size", out string mb) ? long.Parse(mb) * 1024 * 1024 : free;
        if (size <= 0 || size > free)
            return "There is not enough usable space for this operation.";
        disk.Partitions.Add(new PartitionInfo { Size = size, FileSystem = "RAW" });
        selectedPart = disk.Partitions.Count - 1;
        Directory.CreateDirectory(PartFolder());
        Console.WriteLine("DiskPart succeeded in creating the specified partition.");
        return null;
    }
    if (selectedPart < 0)
        return "There is no partition selected. Please select a partition and try again.";

    if (words[0] == "format" && options.ContainsKey("fs"))
    {
        string folder = PartFolder();
        Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        disk.Partitions[selectedPart].FileSystem = options["fs"].ToUpperInvariant();
        disk.Partitions[selectedPart].Label = options.GetValueOrDefault("label", "");
        Console.WriteLine("  100 percent completed");
        Console.WriteLine();
        Console.WriteLine("DiskPart successfully formatted the volume.");
        return null;
    }
    if (words[0] == "assign" && options.TryGetValue("mount", out string mount))
    {
        // Windows mounts a volume on an empty folder; here the folder becomes a link to the partition's.
        if (Directory.Exists(mount))
            Directory.Delete(mount);
        Directory.CreateSymbolicLink(mount, PartFolder());
        Console.WriteLine("DiskPart successfully assigned the drive letter or mount point.");
        return null;
    }
    return "The arguments specified for this command are not valid.";
}

string PartFolder() => Path.Combine(root, "disk" + selectedDisk, "part" + (selectedPart + 1));

static long Free(DiskInfo disk) => disk.Size - disk.Partitions.Sum(p => p.Size);

// Sizes as diskpart shows them: in the largest unit that keeps the number under 10000.
static string SizeText(long bytes)
{
    string[] units = { "B", "KB", "MB", "GB", "TB" };
    int unit = 0;
    while (unit < units.Length - 1 && bytes >= 10000L << (10 * unit))
        unit++;
    return string.Format("{0} {1}", bytes >> (10 * unit), units[unit]);
}

class DiskInfo
{
    public string Model { get; set; }
    public string Type { get; set; }
    public long Size { get; set; }
    public bool Gpt { get; set; }
    public List<PartitionInfo> Partitions { get; set; } = new();
}

class PartitionInfo
{
    public long Size { get; set; }
    public string FileSystem { get; set; }
    public string Label { get; set; }
}

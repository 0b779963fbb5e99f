using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Telmetra.Data;

namespace Telmetra.Lib
{
    /// <summary>
    /// This computer's disks, through Windows' diskpart run with a script file.
    /// </summary>
    public static class DiskManager
    {
        static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// Number and size from `list disk`, then model (the first line) and bus (the Type line) from
        /// `detail disk` of each.
        /// </summary>
        public static List<BasicDisk> GetSystemDisks()
        {
            var disks = new List<BasicDisk>();
            string list = RunDiskPart("list disk");
            foreach (Match m in Regex.Matches(list, @"^\*?\s*Disk (\d+)\s+\S+\s+(\d+) (B|KB|MB|GB|TB)\b", RegexOptions.Multiline))
            {
                int unit = Array.IndexOf(SizeUnits, m.Groups[3].Value);
                disks.Add(new BasicDisk
                {
                    DiskNumber = int.Parse(m.Groups[1].Value),
                    Size = ulong.Parse(m.Groups[2].Value) << (10 * unit),
                    Selected = false,
                });
            }
            if (disks.Count == 0)
                return disks;

            string details = RunDiskPart(string.Join(Environment.NewLine, disks.Select(d => string.Format("select disk {0}{1}detail disk", d.DiskNumber, Environment.NewLine))));
            BasicDisk current = null;
            bool modelNext = false;
            foreach (string rawLine in details.Split('\n'))
            {
                string line = rawLine.Trim();
                Match selected = Regex.Match(line, @"^Disk (\d+) is now the selected disk\.$");
                Match type = Regex.Match(line, @"^Type\s*:\s*(.+)$");
                if (selected.Success)
                {
                    current = disks.FirstOrDefault(d => d.DiskNumber == int.Parse(selected.Groups[1].Value));
                    modelNext = true;
                }
                else if (current != null && modelNext && line.Length > 0)
                {
                    current.Model = line;
                    modelNext = false;
                }
                else if (current != null && type.Success)
                {
                    current.DeviceBusType = type.Groups[1].Value;
                }
            }
            return disks;
        }

        /// <summary>
        /// Erases the disk and lays out the volumes of the snapshot disk on it, each formatted and mounted
        /// on an empty folder under the temp folder; the last volume takes the rest of the disk. Returns
        /// the folders in volume order.
        /// </summary>
        public static List<string> PartitionDisk(int diskNumber, Disk layout)
        {
            var folders = new List<string>();
            var script = new StringBuilder();
            script.AppendLine(string.Format("select disk {0}", diskNumber));
            script.AppendLine("clean");
            script.AppendLine(layout.PartitionStyle == 0 ? "convert mbr" : "convert gpt");
            for (int i = 0; i < layout.Volumes.Count; i++)
            {
                Volume volume = layout.Volumes[i];
                string folder = Path.Combine(Path.GetTempPath(), "TelmetraRestore", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                folders.Add(folder);

                ulong megabytes = (volume.Size + (1UL << 20) - 1) >> 20;
                script.AppendLine(i == layout.Volumes.Count - 1 ? "create partition primary" : string.Format("create partition primary size={0}", megabytes));
                script.AppendLine(string.Format("format fs={0} quick label=\"{1}\"", volume.FileSystem, volume.Label));
                script.AppendLine(string.Format("assign mount=\"{0}\"", folder));
            }
            RunDiskPart(script.ToString());
            return folders;
        }

        /// <summary>
        /// Runs the script through `diskpart /s`; a non-zero exit code throws with diskpart's output.
        /// </summary>
        static string RunDiskPart(string script)
        {
            string scriptFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(scriptFile, script);
                var info = new ProcessStartInfo("diskpart", string.Format("/s \"{0}\"", scriptFile))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using (Process process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new Exception(string.Format("diskpart failed with exit code {0}:{1}{2}", process.ExitCode, Environment.NewLine, output));
                    return output;
                }
            }
            finally
            {
                File.Delete(scriptFile);
            }
        }
    }
}

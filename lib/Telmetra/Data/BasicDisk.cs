namespace Telmetra.Data
{
    /// <summary>
    /// A disk of this computer, a possible restore target. Selected is bound two-way by the target grid.
    /// </summary>
    public class BasicDisk
    {
        public int DiskNumber { get; set; }
        public string Model { get; set; }
        public string DeviceBusType { get; set; }
        public ulong Size { get; set; }
        public string FormatedSize => Formaters.FormatSize((long)Size);
        public bool Selected { get; set; }
    }
}

namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// One partition of a disk: where it lies, its file system and its geometry.
    /// </summary>
    public class PartitionInfo
    {
        public PartitionId PartitionID { get; set; }
        public FileSystemType FileSystemType { get; set; }
        public long Offset { get; set; }
        public long OffsetInSectors { get; set; }
        public long TotalSpace { get; set; }
        public byte[] BootSector { get; set; }
        public int BytesPerSectors { get; set; }
        public int SectorsPerCluster { get; set; }
        public long BytesPerCluster { get; set; }
        public string PartitionLabel { get; set; }
        public string PartitionLabelWMI { get; set; }
    }
}

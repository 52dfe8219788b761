namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Names a partition by the reader that reads it and its offset on the disk.
    /// </summary>
    public class PartitionId
    {
        public PartitionId()
        {
        }

        public PartitionId(string readerId, string partitionIdOrOffset)
        {
            ReaderId = readerId;
            PartitionIdOrOffset = long.Parse(partitionIdOrOffset);
        }

        public string ReaderId { get; set; }
        public long PartitionIdOrOffset { get; set; }
    }
}

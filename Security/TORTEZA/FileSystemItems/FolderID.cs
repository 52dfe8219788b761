namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Names a folder by its node number in its partition.
    /// </summary>
    public class FolderID
    {
        public FolderID()
        {
        }

        public FolderID(string readerId, string partitionIdOrOffset, string folderNodeNumber)
        {
            PartitionID = new PartitionId(readerId, partitionIdOrOffset);
            FolderNodeNumber = long.Parse(folderNodeNumber);
        }

        public long FolderNodeNumber { get; set; }
        public PartitionId PartitionID { get; set; }

        /// <summary>
        /// The reader of the folder's partition.
        /// </summary>
        public string ReaderID
        {
            get { return PartitionID == null ? null : PartitionID.ReaderId; }
        }
    }
}

namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Names a file by its node number and the folder that holds it.
    /// </summary>
    public class FileID
    {
        public long FileNodeNumber { get; set; }
        public FolderID ParentFolderID { get; set; }
    }
}

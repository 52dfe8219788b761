namespace TORTEZA.Storage
{
    /// <summary>
    /// What a storage reader opens.
    /// </summary>
    public class StorageParams
    {
        public FileSystemReaderParams FileSystemReaderParams { get; set; }
    }

    public class FileSystemReaderParams
    {
        public string DriveFilePath { get; set; }
    }
}

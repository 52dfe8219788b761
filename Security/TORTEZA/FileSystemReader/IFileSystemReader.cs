using TORTEZA.FileSystemItems;

namespace TORTEZA.FileSystemReader
{
    /// <summary>
    /// Reads one partition's file system for the disk reader that found it.
    /// </summary>
    public interface IFileSystemReader
    {
        string ReaderID { get; }
        long PartitionOffset { get; }

        event DelFileFound eFileFoundEvent;
        event DelFolderFound eFolderFoundEvent;
        event UpdatePercent eUpdatePercent;

        bool NormalScan(FSReaderScanParams p_objScanParams);
        bool FormattedScan(FSReaderScanParams p_objScanParams);
        object[] GetFolderObjects(FolderID p_objFolderID);
        void StopScan();
    }
}

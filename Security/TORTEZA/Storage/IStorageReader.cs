/*
 * Contract for a disk reader that lists partitions, scans one, browses a folder's files, fetches
 * files by ID, reads file bytes from an offset, searches, and stops a running scan. Browsing and
 * scanning hand their findings to the events rather than the return value, so a host subscribes
 * before the call and unsubscribes after it.
 */
using System.Collections.Generic;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;

namespace TORTEZA.Storage
{
    /// <summary>
    /// What a disk reader offers its host: partitions, scans, browsing, reading and searching files.
    /// </summary>
    public interface IStorageReader
    {
        event FileFound eFileFound;
        event FolderFound eFolderFound;
        event PartitionFound ePartitionFound;
        event UpdateProgress eUpdatePercent;

        PartitionInfo[] GetPartitions();
        bool Scan(FSReaderScanParams p_objScanParams);
        bool GetFolderFiles(FolderID p_objFolderID);
        bool GetFolderFiles(FolderID p_objFolderID, string FolderPath);
        SysFile[] GetFiles(FileID[] p_objFileIDs);
        SysFile[] GetFiles(List<KeyValuePair<FileID, string>> p_listFileIDsPath);
        int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize, string FilePath);
        void Search(SearchReaderParams p_objSearchReaderParams);
        void StopScan();
    }
}

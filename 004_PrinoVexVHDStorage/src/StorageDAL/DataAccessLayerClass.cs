using System;
using System.Data;
using TORTEZA.FileSystemItems;

namespace StorageDAL
{
    /// <summary>
    /// The scan database of one reader and scan type.
    /// </summary>
    public class DataAccessLayerClass
    {
        public bool m_isDataBaseExists = false;

        public static DataAccessLayerClass Instance()
        {
            throw new NotImplementedException();
        }

        public void CreateDataBase(ScanType scanType, string readerId)
        {
            throw new NotImplementedException();
        }

        public void Insert(PartitionInfo partitionInfo, IDbTransaction transaction)
        {
            throw new NotImplementedException();
        }

        public void Insert(SysFolder folder, IDbTransaction transaction)
        {
            throw new NotImplementedException();
        }

        public void Insert(SysFile file, IDbTransaction transaction)
        {
            throw new NotImplementedException();
        }

        public void Delete(SysFile file, IDbTransaction transaction)
        {
            throw new NotImplementedException();
        }

        public void InsertIntoFolderItem(long folderNodeNumber)
        {
            throw new NotImplementedException();
        }

        public void commitTransaction()
        {
            throw new NotImplementedException();
        }

        public DataSet getFolderFilesFromDataBase(FolderID folderID, string folderPath, string partitionIdOrOffset)
        {
            throw new NotImplementedException();
        }

        public DataSet getFileFromDataBase(FileID fileID, string folderPath)
        {
            throw new NotImplementedException();
        }

        public DataSet getDataRunAttributesFromDataBase(string dataRunsKey)
        {
            throw new NotImplementedException();
        }

        public DataSet getAllFoldersFromDatabase()
        {
            throw new NotImplementedException();
        }
    }
}

using System;
using System.Collections.Generic;

namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// A file found by a scan. A resident file's data lies in its record: ReaderStream holds the record's disk offset
    /// and VMReaderStream the data's offset in it; otherwise VMReaderStream holds the file's data runs.
    /// </summary>
    public class SysFile : ICloneable
    {
        public FileID FileID { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string FolderPath { get; set; }
        public List<string> FilePath { get; set; }
        public string SavedFilePath { get; set; }
        public long ActualSize { get; set; }
        public long SizeOnDisk { get; set; }
        public int Attributes { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public DateTime LastAccess { get; set; }
        public bool Deleted { get; set; }
        public bool IsDataResident { get; set; }
        public object ReaderStream { get; set; }
        public object VMReaderStream { get; set; }

        /// <summary>
        /// A copy whose ids are its own, so that giving it another parent leaves this file as it is.
        /// </summary>
        public object Clone()
        {
            SysFile copy = (SysFile)MemberwiseClone();
            if (FileID != null)
            {
                copy.FileID = new FileID();
                copy.FileID.FileNodeNumber = FileID.FileNodeNumber;
                copy.FileID.ParentFolderID = FolderIDCopy(FileID.ParentFolderID);
            }
            return copy;
        }

        internal static FolderID FolderIDCopy(FolderID folderID)
        {
            if (folderID == null)
                return null;
            FolderID copy = new FolderID();
            copy.FolderNodeNumber = folderID.FolderNodeNumber;
            if (folderID.PartitionID != null)
            {
                copy.PartitionID = new PartitionId();
                copy.PartitionID.ReaderId = folderID.PartitionID.ReaderId;
                copy.PartitionID.PartitionIdOrOffset = folderID.PartitionID.PartitionIdOrOffset;
            }
            return copy;
        }
    }
}

using System;
using System.Collections.Generic;

namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// A folder found by a scan. PathSequence maps the node numbers on its path to their names.
    /// </summary>
    public class SysFolder : ICloneable
    {
        public FolderID FolderID { get; set; }
        public long ParentFolderID { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string FolderPath { get; set; }
        public Dictionary<long, string> PathSequence { get; set; }
        public SysFolderType FolderType { get; set; }
        public int Attributes { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public DateTime LastAccess { get; set; }
        public bool Deleted { get; set; }
        public bool ContainItems { get; set; }

        /// <summary>
        /// A copy whose ids are its own, so that giving it another parent leaves this folder as it is.
        /// </summary>
        public object Clone()
        {
            SysFolder copy = (SysFolder)MemberwiseClone();
            copy.FolderID = SysFile.FolderIDCopy(FolderID);
            return copy;
        }
    }
}

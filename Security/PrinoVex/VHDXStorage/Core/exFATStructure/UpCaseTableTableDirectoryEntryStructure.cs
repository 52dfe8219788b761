namespace PrinoVex.VHDXStorage.Core.exFATStructure
{
    /// <summary>
    /// Up-case table directory entry
    /// 
    /// See section 7.12
    /// </summary>
    public struct UpCaseTableTableDirectoryEntryStructure
    {
        /// <summary>
        /// Only the entry type is declared, so the rest of this entry is not mapped.
        /// </summary>
        public byte EntryType;
    }
}

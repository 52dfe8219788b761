namespace PrinoVex.VHDXStorage.Core.exFATStructure
{
    /// <summary>
    /// The directory entry stores the volume label.
    ///
    /// See section 7.3
    /// </summary>
    public struct VolumeLabelDirectoryEntryStructure
    {
        public byte EntryType;
        public byte CharacterCount;
        /// <summary>
        /// These arrays are references whose lengths are set by whoever fills them. CharacterCount
        /// is kept separately from them.
        /// </summary>
        public byte[] VolumeLabel;
        public byte[] Reserved; 
    }
}

namespace PrinoVex.VHDXStorage.Core.exFATStructure
{
    /// <summary>
    /// For every file or directory entry set, there is a Stream Extension directory entry.
    ///
    /// See section 7.6
    /// </summary>
    public struct StreamExtensionDirectoryEntryStructure
    {
        public byte EntryType;
        public byte GeneralSecondaryFlags;
        public byte Reserved1;
        public byte NameLength;
        public ushort NameHash;
        public ushort Reserved2;
        /// <summary>
        /// Fields are declared in on-disk order: ValidDataLength at byte 8, FirstCluster at 20,
        /// DataLength at 24, for 32 bytes in all.
        /// </summary>
        public ulong ValidDataLength;
        public uint   Reserved3;
        public uint   FirstCluster;
        public ulong DataLength;
    }
}

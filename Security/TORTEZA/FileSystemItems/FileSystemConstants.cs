namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Partition type bytes of the MBR partition entry, and the label of partitions found by signature.
    /// </summary>
    public static class FileSystemConstants
    {
        public const int EmptyPartition = 0x00;
        public const int FAT_16 = 0x06;
        public const int Extended = 0x05;
        public const int FAT_16_WITHOUT_CHS = 0x04;
        public const int NTFS = 0x07;
        /// <summary>
        /// exFAT partitions carry the NTFS type byte; their boot sector tells them apart.
        /// </summary>
        public const int exFAT_NTFS = 0x07;
        public const int FAT_32 = 0x0B;
        public const int FAT_32X = 0x0C;
        public const int FAT_16X = 0x0E;
        public const int Extended_13H = 0x0F;

        public const int Sector = 512;
        public const string LPARTITION = "Lost Partition";
    }
}

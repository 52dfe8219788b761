namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// File system of a partition, valued by its MBR partition type byte.
    /// </summary>
    public enum FileSystemType
    {
        FAT32 = FileSystemConstants.FAT_32,
        NTFS = FileSystemConstants.NTFS,
        EXT3 = 0x83,
        FileSystemNTFS = FileSystemConstants.NTFS,
        FileSystemFAT32 = FileSystemConstants.FAT_32,
        FileSystemFAT16 = FileSystemConstants.FAT_16,
        FileSystemexFAT = FileSystemConstants.exFAT_NTFS
    }
}

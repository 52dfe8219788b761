namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Size of a disk sector and the positions of its boot signature bytes 0x55 0xAA.
    /// </summary>
    public static class SectorSizeConstants
    {
        public const int Sector = 512;
        public const int BootSignature1 = 0x1FE;
        public const int BootSignature2 = 0x1FF;
    }
}

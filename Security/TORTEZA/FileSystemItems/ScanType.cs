namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Normal reads the file system as it stands; Formatted searches the whole partition for what a re-format left.
    /// </summary>
    public enum ScanType
    {
        Normal,
        Formatted
    }
}

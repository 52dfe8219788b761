namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// A file that a reader hands on as it found it; searched and reported like any other file.
    /// </summary>
    public class EDBFile : SysFile
    {
    }
}

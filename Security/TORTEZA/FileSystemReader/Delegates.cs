/*
 * Callbacks a file-system reader uses to report files, folders and percent progress, to map
 * offsets and to fill byte buffers.
 */
using TORTEZA.FileSystemItems;

namespace TORTEZA.FileSystemReader
{
    public delegate void DelFileFound(SysFile file);
    public delegate void DelFolderFound(SysFolder folder);
    public delegate long DelGetActualOffset(long offset);
    public delegate bool DelGetBuffer(long offset, out byte[] dataBuffer, int size);
    public delegate void UpdatePercent(int percent);
}

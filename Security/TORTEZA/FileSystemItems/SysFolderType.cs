/*
 * Folder-type enumeration whose only member, NA, has the value zero.
 */
namespace TORTEZA.FileSystemItems
{
    public enum SysFolderType
    {
        NA = 0
    }
}

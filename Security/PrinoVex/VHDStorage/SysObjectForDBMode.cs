/*
 * A plain record of an object's number, its parent's number, its name and its path.
 */
namespace PrinoVex.VHDStorage
{
    public class SysObjectForDBMode
    {
        public long Current;
        public long Parent;
        public string Name;
        public string Path;
    }
}

/*
 * Holds a node number plus two name and path pairs, one marked older and one marked changed, as
 * settable properties only.
 */
using System.Collections.Concurrent;
namespace PrinoVex.VHDStorage
{
    public class RecycledBinChangedFolderClass
    {
        public long FolderNodeNumber { get; set; }
        public string OlderSysFolderName { get; set; }
        public string OlderSysFolderPath { get; set; }
        public string ChangedSysFolderName { get; set; }
        public string ChangedSysFolderPath { get; set; }
    }
}

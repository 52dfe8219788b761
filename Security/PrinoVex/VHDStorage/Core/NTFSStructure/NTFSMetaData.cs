/*
 * Groups a partition's details with where its MFT starts and how large it is, as settable
 * properties.
 */
namespace PrinoVex.VHDStorage.Core.NTFSStructure
{
    public class NTFSMetaData
    {
        public TORTEZA.FileSystemItems.PartitionInfo PartitionInfoInstance { get; set; }
        public long StartMFTOffset { get; set; }
        public long SizeOfMFT { get; set; }
    }
}

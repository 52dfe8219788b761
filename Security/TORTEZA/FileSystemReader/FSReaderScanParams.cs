/*
 * Carries one scan request: its scan type, the partition to scan, a temporary storage folder and a
 * deleted-partition flag.
 */
using TORTEZA.FileSystemItems;

namespace TORTEZA.FileSystemReader
{
    /// <summary>
    /// What to scan and how.
    /// </summary>
    public class FSReaderScanParams
    {
        public ScanType ScanType { get; set; }
        public PartitionInfo CurrentPartitionInfoToScan { get; set; }
        public string TmpStoragePath { get; set; }
        public bool isDeletedPartitionScan { get; set; }
    }
}

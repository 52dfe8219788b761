using System.Collections.Generic;

namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// One run of a file's data: VCNOffset is where it starts on the disk and ClusterLength how many bytes it holds.
    /// </summary>
    public class DataRunAttribute
    {
        /// <summary>
        /// Whether a run lies after (Up) or before (Down) the run read before it.
        /// </summary>
        public enum Operation
        {
            Up,
            Down
        }

        public long Index { get; set; }
        public long LogicalVCNOffsetInCluster { get; set; }
        public long VCNOffset { get; set; }
        public long LogicalClusterLength { get; set; }
        public long ClusterLength { get; set; }
        public long PreviousIndex { get; set; }
        public long NextIndex { get; set; }
        public Operation OffsetRealtiveToPreviousOperation { get; set; }
        public List<DataRunAttribute> DataRuns { get; set; }
    }
}

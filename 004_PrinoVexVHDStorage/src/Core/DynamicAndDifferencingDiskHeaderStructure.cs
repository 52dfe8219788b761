using System;

namespace PrinoVex.VHDStorage.Core
{
    /// <summary>
    /// The header that dynamic and differencing VHD files carry after the footer copy.
    /// </summary>
    public struct DynamicAndDifferencingDiskHeaderStructure
    {
        public UInt64 Cookie;
        public Int64 DataOffset;
        public Int64 TableOffset;
        public UInt32 HeaderVersion;
        public UInt32 MaxTableEntries;
        public UInt32 BlockSize;
    }
}

namespace PrinoVex.VHDStorage.Core
{
    /// <summary>
    /// The header that dynamic and differencing VHD files carry after the footer copy; VHDReader reads its table offset,
    /// table entries and block size directly.
    /// </summary>
    public struct DynamicAndDifferencingDiskHeaderStructure
    {
    }
}

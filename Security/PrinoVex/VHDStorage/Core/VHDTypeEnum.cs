namespace PrinoVex.VHDStorage.Core
{
    /// <summary>
    /// Disk type field of the VHD footer.
    /// </summary>
    public enum VHDTypeEnum : uint
    {
        None = 0,
        Fixed = 2,
        Dynamic = 3,
        Differencing = 4
    }
}

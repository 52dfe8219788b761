/*
 * Holds GPT partition type identifiers as uppercase GUID strings, each named for the partition
 * kind it marks. All are private constants of a sealed class, so only code inside this class can
 * read them.
 */
namespace PrinoVex.VHDStorage.Core.GPT
{
    public sealed class WindowsOperatingSystem
    {
        #region Properties

        private const string MSR = "E3C9E316-0B5C-4DB8-817D-F92DF00215AE";
        private const string BasicDataPartition = "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7";
        private const string LDM = "5808C8AA-7E8F-42E0-85D2-E1E90434CFB3";
        private const string LogicalDiskManagerDataPartition = "AF9B60A0-1431-4F62-BC68-3311714A69AD";
        private const string WindowsRecoveryEnvironment = "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC";
        private const string IBMGeneralParallelFileSystem = "37AFFC90-EF7D-4E96-91C3-2D7AE055B174";
        private const string StorageSpacesPartition = "E75CAF8F-F680-4CEE-AFA3-B001E56EFC2D";

        #endregion
    }
}

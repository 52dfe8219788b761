/*
 * Checks exFAT handling on the exFAT partitions of the MBR and GPT images. A normal scan must find
 * the folders, a long file name with its size and date, and a deleted entry set, and export must
 * rebuild files from their data runs.
 */
using System.Collections.Generic;
using System.IO;
using PrinoVex.VHDStorage;
using TORTEZA.FileSystemItems;
using Xunit;

namespace Security.Tests
{
    public class ExFATTests
    {
        /// <summary>
        /// Path prefix that the scan gives to the exFAT partition's root.
        /// </summary>
        const string Root = @"\Partition(exFAT)";

        [Fact]
        public void NormalScanReadsEntrySetsWithLongNamesAndDeletedSets()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader);
                foreach (string folder in new[] { Root, Root + @"\docs", Root + @"\docs\nested", Root + @"\empty" })
                    Assert.False(scan.Folder(folder).Deleted);
                SysFile longName = scan.File(Root + @"\docs\A long file name.txt");
                Assert.Equal(31, longName.ActualSize);
                Assert.True(longName.Modified.Year >= 2020);
                Assert.False(scan.File(Root + @"\docs\nested\big.bin").Deleted);
                Assert.True(scan.File(Root + @"\docs\deleted.txt").Deleted);
            }
        }

        [Fact]
        public void ExportReadsContiguousAndChainedFilesOnAGptDisk()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("gpt.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader);
                SysFile first = scan.File(Root + @"\docs\nested\first.bin");
                SysFile big = scan.File(Root + @"\docs\nested\big.bin");
                // The contiguous first.bin is a single run, while the cluster-chained big.bin is
                // two runs.
                Assert.Single((List<DataRunAttribute>)first.VMReaderStream);
                Assert.Equal(2, ((List<DataRunAttribute>)big.VMReaderStream).Count);
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("first.bin")), ScanResult.Export(reader, first));
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("big.bin")), ScanResult.Export(reader, big));
                // Exporting big.bin a second time must return the same bytes, so one export must
                // leave no state behind that spoils the next read.
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("big.bin")), ScanResult.Export(reader, big));
            }
        }
    }
}

/*
 * Runs the same FAT checks on the FAT32 and FAT16 partitions. A scan must report upper-case short
 * names, long names, sizes, timestamps and deleted entries, and export must follow a fragmented
 * cluster chain to rebuild the file byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrinoVex.VHDStorage;
using TORTEZA.FileSystemItems;
using Xunit;

namespace Security.Tests
{
    public class FATTests
    {
        [Theory]
        [InlineData("FAT32")]
        [InlineData("FAT16")]
        public void NormalScanReadsLongNamesShortNamesAndDeletedEntries(string fileSystem)
        {
            string root = @"\Partition(" + fileSystem + ")";
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader);
                foreach (string folder in new[] { root, root + @"\DOCS", root + @"\DOCS\NESTED", root + @"\EMPTY" })
                    Assert.False(scan.Folder(folder).Deleted);
                Assert.Equal(406, scan.File(root + @"\DOCS\SMALL.TXT").ActualSize);
                // FAT stores seconds in two-second steps, so the expected time has an even second.
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 54), scan.File(root + @"\DOCS\SMALL.TXT").Modified);
                Assert.Equal(31, scan.File(root + @"\DOCS\A long file name.txt").ActualSize);
                SysFile big = scan.File(root + @"\DOCS\NESTED\BIG.BIN");
                Assert.Equal(200000, big.ActualSize);
                Assert.False(big.Deleted);
                Assert.True(big.Modified.Year >= 2020);
                // Deleting a FAT entry overwrites the first character of its short name on disk,
                // so the scan shows that character as '?'.
                Assert.True(scan.File(root + @"\DOCS\?ELETED.TXT").Deleted);
            }
        }

        [Theory]
        [InlineData("mbr.vhd", "FAT32")]
        [InlineData("mbr-dynamic.vhd", "FAT16")]
        public void ExportFollowsTheClusterChainToItsEnd(string image, string fileSystem)
        {
            string root = @"\Partition(" + fileSystem + ")";
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath(image)))
            {
                ScanResult scan = ScanResult.Of(reader);
                SysFile big = scan.File(root + @"\DOCS\NESTED\BIG.BIN");
                List<DataRunAttribute> runs = (List<DataRunAttribute>)big.VMReaderStream;
                // At least one run must start somewhere other than where the previous run ends,
                // which proves the chain is fragmented; IndexOf finds each run's predecessor.
                Assert.Contains(runs.Skip(1), run => run.VCNOffset != runs[runs.IndexOf(run) - 1].VCNOffset + runs[runs.IndexOf(run) - 1].ClusterLength);
                // The ClusterLength values add up to the 200000-byte file size, so these runs are
                // measured in bytes rather than clusters.
                Assert.Equal(200000, runs.Sum(run => run.ClusterLength));
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("big.bin")), ScanResult.Export(reader, big));
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("A long file name.txt")),
                             ScanResult.Export(reader, scan.File(root + @"\DOCS\A long file name.txt")));
            }
        }
    }
}

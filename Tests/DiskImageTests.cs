/*
 * Checks partition discovery and raw reads on VHD images. The images cover fixed and dynamic
 * formats, MBR with logical partitions, GPT, and a partition with no table entry; a missing path
 * and a non-VHD file are checked too, along with the example program's exit codes. Partitions are
 * compared as the compact strings that Describe builds.
 */
using System;
using System.IO;
using System.Linq;
using PrinoVex.VHDStorage;
using PrinoVex.VHDStorage.Core;
using TORTEZA.FileSystemItems;
using Xunit;

namespace Security.Tests
{
    public class DiskImageTests
    {
        const long MiB = 1048576;

        /// <summary>
        /// Formats a partition as its hex type, its start in MiB and its size in MiB. For example,
        /// type 0x07 at 1048576 bytes with 8388608 bytes of space gives "07@1+8".
        /// </summary>
        static string Describe(PartitionInfo partition)
        {
            return string.Format("{0:X2}@{1}+{2}", (int)partition.FileSystemType, partition.Offset / MiB, partition.TotalSpace / MiB);
        }

        [Fact]
        public void FixedImageListsPrimaryAndLogicalPartitions()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
            {
                Assert.Equal(VHDTypeEnum.Fixed, reader.CurrentVHDType);
                Assert.Equal(new[] { "07@1+8", "0C@9+34", "07@43+8", "06@52+8" }, reader.GetPartitions().Select(Describe));
                Assert.All(reader.GetPartitions(), p => Assert.Equal("mbr.vhd", Path.GetFileName(p.PartitionLabel)));
            }
        }

        [Fact]
        public void DynamicImageIsReadThroughItsBlockAllocationTable()
        {
            using (VHDReader fixedReader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
            using (VHDReader dynamicReader = TestImages.Open(TestImages.ImagePath("mbr-dynamic.vhd")))
            {
                Assert.Equal(VHDTypeEnum.Dynamic, dynamicReader.CurrentVHDType);
                // In the VHD format a block allocation table entry of 0xFFFFFFFF marks an
                // unallocated block, so the dynamic image holds at least one such block.
                Assert.Contains(uint.MaxValue, dynamicReader.BlockAllocationTable);
                Assert.Equal(fixedReader.GetPartitions().Select(Describe), dynamicReader.GetPartitions().Select(Describe));

                byte[] fixedBytes, dynamicBytes;
                // 2 MiB − 4096 = 2093056, and reading 3 × 4096 bytes from there runs to 2 MiB +
                // 8192. The read therefore spans the 2 MiB mark, and the dynamic image must still
                // return exactly the fixed image's bytes.
                long acrossBlocks = 2 * MiB - 4096;
                Assert.True(fixedReader.GetDataBufferFromDiskOffset(acrossBlocks, out fixedBytes, 3 * 4096));
                Assert.True(dynamicReader.GetDataBufferFromDiskOffset(acrossBlocks, out dynamicBytes, 3 * 4096));
                Assert.Equal(fixedBytes, dynamicBytes);
            }
        }

        [Fact]
        public void GptEntriesAreListedOnceWithTheirFileSystems()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("gpt.vhd")))
            {
                Assert.Equal(new[] { "07@1+8", "0B@9+34", "07@43+8" }, reader.GetPartitions().Select(Describe));
                // Partitions read from GPT entries carry no WMI label.
                Assert.All(reader.GetPartitions(), p => Assert.Null(p.PartitionLabelWMI));
            }
        }

        [Fact]
        public void PartitionWithoutEntryIsFoundBySignatureAsLost()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("lost.vhd")))
            {
                PartitionInfo[] partitions = reader.GetPartitions();
                Assert.Equal(new[] { "07@1+8", "0B@10+34" }, partitions.Select(Describe));
                Assert.Null(partitions[0].PartitionLabelWMI);
                // Only the partition found by its signature, not through a table entry, is marked
                // with the LPARTITION label.
                Assert.Equal(FileSystemConstants.LPARTITION, partitions[1].PartitionLabelWMI);
            }
        }

        [Fact]
        public void MissingPathIsRefused()
        {
            Assert.ThrowsAny<Exception>(() => TestImages.Open(Path.Combine(Path.GetTempPath(), "no-such-image.vhd")));
            // The example program returns 1 when the image cannot be opened and 0 on success.
            Assert.Equal(1, Example.Program.Main(new[] { "partitions", Path.Combine(Path.GetTempPath(), "no-such-image.vhd") }));
        }

        [Fact]
        public void FileThatIsNoVhdHasNoTypeAndNoPartitions()
        {
            string path = TestImages.DataPath("small.txt");
            using (VHDReader reader = TestImages.Open(path))
            {
                Assert.Equal(VHDTypeEnum.None, reader.CurrentVHDType);
                // A file that is not a VHD yields type None, a null partition array and a false
                // scan result instead of an exception.
                Assert.Null(reader.GetPartitions());
                Assert.False(reader.Scan(new TORTEZA.FileSystemReader.FSReaderScanParams()));
            }
            Assert.Equal(1, Example.Program.Main(new[] { "partitions", path }));
        }

        [Fact]
        public void ExampleRefusesUnknownCommandsAndMissingArguments()
        {
            Assert.Equal(1, Example.Program.Main(new[] { "unknown" }));
            Assert.Equal(1, Example.Program.Main(new[] { "partitions" }));
            Assert.Equal(0, Example.Program.Main(new[] { "partitions", TestImages.ImagePath("gpt.vhd") }));
        }
    }
}

/*
 * Checks NTFS handling on the MBR images: a normal scan's folders, sizes, deleted flags and
 * progress, and placing folders whose parent record is read later. It also covers exporting
 * resident and fragmented files, browsing a folder from the database and from memory, fetching
 * files by ID, and reusing a saved database on a second scan.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrinoVex.VHDStorage;
using TORTEZA.FileSystemItems;
using Xunit;

namespace Security.Tests
{
    public class NTFSTests
    {
        const string Root = @"\Partition(NTFS)";

        [Fact]
        public void NormalScanFindsFoldersAndFilesWithPathsSizesAndDeletedFlags()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader);
                Assert.True(scan.Succeeded);
                foreach (string folder in new[] { Root, Root + @"\docs", Root + @"\docs\nested", Root + @"\empty" })
                    Assert.False(scan.Folder(folder).Deleted);
                Assert.Equal(406, scan.File(Root + @"\docs\small.txt").ActualSize);
                Assert.Equal(200000, scan.File(Root + @"\docs\nested\big.bin").ActualSize);
                Assert.False(scan.File(Root + @"\docs\nested\big.bin").Deleted);
                Assert.True(scan.File(Root + @"\docs\deleted.txt").Deleted);
                Assert.True(scan.File(Root + @"\docs\nested\gap.bin").Deleted);
                // Progress must end at 100 and go straight there from 99, with nothing after 99
                // but 100.
                Assert.Equal(100, scan.Percents.Last());
                Assert.Equal(new[] { 99, 100 }, scan.Percents.SkipWhile(p => p != 99));
            }
        }

        [Fact]
        public void FoldersHeldBackUntilTheirParentIsReadAreAllPlaced()
        {
            // The folders in this image are held back until their parent is read, and both must
            // still end up under the right path.
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("pending.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader);
                Assert.False(scan.Folder(Root + @"\moved\kept").Deleted);
                Assert.False(scan.Folder(Root + @"\moved\same").Deleted);
            }
        }

        [Theory]
        [InlineData("mbr.vhd")]
        [InlineData("mbr-dynamic.vhd")]
        public void ExportedFilesEqualTheOriginals(string image)
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath(image)))
            {
                ScanResult scan = ScanResult.Of(reader);
                SysFile small = scan.File(Root + @"\docs\small.txt");
                // small.txt's data is resident, kept inside its NTFS file record instead of in
                // separate clusters.
                Assert.True(small.IsDataResident);
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("small.txt")), ScanResult.Export(reader, small));

                // readSizes records the size of each read the export makes, and the fragmented
                // big.bin needs more than one read.
                List<int> readSizes = new List<int>();
                SysFile big = scan.File(Root + @"\docs\nested\big.bin");
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("big.bin")), ScanResult.Export(reader, big, readSizes));
                Assert.True(readSizes.Count > 1, "the fragmented file is read run by run");
            }
        }

        [Fact]
        public void FolderFilesAreBrowsedFromTheDatabaseAndInMemory()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader);
                SysFolder nested = scan.Folder(Root + @"\docs\nested");
                string[] expected = { "after.bin", "big.bin", "first.bin", "gap.bin" };

                Assert.Equal(expected, Browse(reader, () => reader.GetFolderFiles(nested.FolderID, nested.FolderPath)));
                // IsDataBaseMode is a shared static setting, so its value is saved here and
                // restored in finally, which keeps the in-memory run from affecting later code.
                bool dataBaseMode = ConfigurationSettings.IsDataBaseMode;
                try
                {
                    ConfigurationSettings.IsDataBaseMode = false;
                    Assert.Equal(expected, Browse(reader, () => reader.GetFolderFiles(nested.FolderID, nested.FolderPath)));
                    // Without a path, the lookup uses the folder ID alone and must still give the
                    // same four names.
                    Assert.Equal(expected, Browse(reader, () => reader.GetFolderFiles(nested.FolderID)));
                }
                finally
                {
                    ConfigurationSettings.IsDataBaseMode = dataBaseMode;
                }

                SysFile big = scan.File(Root + @"\docs\nested\big.bin");
                // Fetching by ID and path must return the saved name, size and time, and must
                // report the data as not resident.
                SysFile fromDataBase = reader.GetFiles(new List<KeyValuePair<FileID, string>> {
                    new KeyValuePair<FileID, string>(big.FileID, big.FolderPath) }).Single();
                Assert.Equal(new object[] { big.Name, big.ActualSize, big.Modified, false },
                             new object[] { fromDataBase.Name, fromDataBase.ActualSize, fromDataBase.Modified, fromDataBase.IsDataResident });
                Assert.Equal(big.Name, reader.GetFiles(new[] { big.FileID }).Single().Name);
            }
        }

        /// <summary>
        /// Collects the names the reader raises while browse runs, then unsubscribes so later calls
        /// add nothing. The names are sorted so their order does not matter.
        /// </summary>
        static string[] Browse(VHDReader reader, System.Action browse)
        {
            List<string> names = new List<string>();
            TORTEZA.Storage.FileFound onFile = file => names.Add(file.Name);
            reader.eFileFound += onFile;
            browse();
            reader.eFileFound -= onFile;
            return names.OrderBy(n => n).ToArray();
        }

        [Fact]
        public void SecondScanReadsTheSavedFoldersFromItsDatabase()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
            {
                ScanResult first = ScanResult.Of(reader);
                ScanResult second = ScanResult.Of(reader);
                // A second scan of the same image reuses the saved database and raises only
                // folders, with ContainItems telling which folders hold items.
                Assert.Empty(second.Files);
                Assert.Equal(first.Folders.Select(f => f.FolderPath).OrderBy(p => p), second.Folders.Select(f => f.FolderPath).OrderBy(p => p));
                Assert.True(second.Folder(Root + @"\docs").ContainItems);
                Assert.False(second.Folder(Root + @"\empty").ContainItems);
            }
        }
    }
}

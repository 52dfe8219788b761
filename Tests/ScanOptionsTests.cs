/*
 * Checks how the static ConfigurationSettings flags and the scan options change what a VHDReader
 * scan reports, and that stopping or disposing a reader leaves it in a known state. Tests that
 * change a flag restore it in finally, because the settings are shared by every test in the
 * process. Report tests find the CSV files under Reports written since one second before the test
 * began, and check their rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrinoVex.Storage.IO;
using PrinoVex.VHDStorage;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;
using Xunit;

namespace Security.Tests
{
    public class ScanOptionsTests
    {
        [Fact]
        public void RecycledFilesGetTheNamesTheirIFilesHold()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader);
                foreach (string root in new[] { "NTFS", "FAT32" })
                {
                    // With names shown, the recycled entry appears under the name its index entry
                    // holds, in both NTFS and FAT32, and no entry keeps the stored name ending in
                    // 1A2B3C.txt.
                    Assert.Equal(5000, scan.File(@"\Partition(" + root + @")\$RECYCLE.BIN\S-1-5-21-1\report.txt").ActualSize);
                    Assert.DoesNotContain(scan.Files, f => f.FolderPath.Contains(@"\Partition(" + root + @")\$RECYCLE.BIN\") && f.Name.EndsWith("1A2B3C.txt"));
                }
            }

            // With the flag off, the same 5000-byte file appears under its stored $R name instead.
            ConfigurationSettings.IsRecycledBinFileNameShown = false;
            try
            {
                using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
                    Assert.Equal(5000, ScanResult.Of(reader).File(@"\Partition(NTFS)\$RECYCLE.BIN\S-1-5-21-1\$R1A2B3C.txt").ActualSize);
            }
            finally
            {
                ConfigurationSettings.IsRecycledBinFileNameShown = true;
            }
        }

        [Fact]
        public void EntryWithAnImpossibleDateIsReportedAsFailed()
        {
            DateTime start = DateTime.Now.AddSeconds(-1);
            ConfigurationSettings.IsErrorReportsGenerated = true;
            try
            {
                using (VHDReader reader = TestImages.Open(TestImages.ImagePath("baddate.vhd")))
                {
                    ScanResult scan = ScanResult.Of(reader);
                    // While failed-item reports are being written, the entry with the bad date is
                    // still raised as a 21-byte file in both FAT partitions.
                    Assert.Equal(21, scan.File(@"\Partition(FAT32)\DOCS\BAD.TXT").ActualSize);
                    Assert.Equal(21, scan.File(@"\Partition(FAT16)\DOCS\BAD.TXT").ActualSize);
                }
            }
            finally
            {
                ConfigurationSettings.IsErrorReportsGenerated = false;
            }
            // One report a second: a scan that crosses a second's end writes two.
            string[][] reports = Directory.GetFiles("Reports", "*baddate.vhd - Scan Report(Failed Items).csv", SearchOption.AllDirectories)
                                          .Where(path => File.GetLastWriteTime(path) >= start).Select(File.ReadAllLines).ToArray();
            Assert.All(reports, rows => Assert.Equal(CSVWriter.Header, rows[0]));
            // Summing over every matching report counts one failed row for each of the two FAT
            // partitions, whether the rows land in one report or in two.
            Assert.Equal(2, reports.Sum(rows => rows.Count(row => row.StartsWith("\"File\",\"BAD.TXT\""))));

            // A formatted scan leaves the entry out and reads on.
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("baddate.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader, ScanType.Formatted);
                // LAST.TXT being found in both partitions shows the formatted scan went on past
                // the bad entry.
                Assert.Equal(21, scan.File(@"\Partition(FAT32)\DOCS\LAST.TXT").ActualSize);
                Assert.Equal(21, scan.File(@"\Partition(FAT16)\DOCS\LAST.TXT").ActualSize);
            }
        }

        [Fact]
        public void CSVReportsListTheFilesFoundAndTheOrphans()
        {
            DateTime start = DateTime.Now.AddSeconds(-1);
            ConfigurationSettings.IsCSVReportGeneratedForNTFS = ConfigurationSettings.IsCSVReportGeneratedForFAT32 = ConfigurationSettings.IsReportGeneratedForOrphans = true;
            try
            {
                using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
                {
                    ScanResult scan = ScanResult.Of(reader);
                    Assert.Equal(200000, scan.File(@"\Partition(NTFS)\docs\nested\big.bin").ActualSize);
                    Assert.Equal(200000, scan.File(@"\Partition(FAT32)\DOCS\NESTED\BIG.BIN").ActualSize);
                }
                using (VHDReader reader = TestImages.Open(TestImages.ImagePath("pending.vhd")))
                    Assert.True(ScanResult.Of(reader).File(@"\Partition(NTFS)\Orphan-Folder\orphan.txt").Deleted);
            }
            finally
            {
                ConfigurationSettings.IsCSVReportGeneratedForNTFS = ConfigurationSettings.IsCSVReportGeneratedForFAT32 = ConfigurationSettings.IsReportGeneratedForOrphans = false;
            }
            // rows gathers the lines of every matching report written since start, so reports left
            // by earlier runs cannot satisfy the checks.
            Func<string, string[]> rows = name => Directory.GetFiles("Reports", name, SearchOption.AllDirectories)
                .Where(path => File.GetLastWriteTime(path) >= start).SelectMany(File.ReadAllLines).ToArray();
            // Rows for the NTFS spelling and the FAT32 spelling must both be present, one for each
            // file system whose report flag was set.
            Assert.Contains(rows("*mbr.vhd - AllFiles.csv"), row => row.StartsWith("\"File\",\"big.bin\""));
            Assert.Contains(rows("*mbr.vhd - AllFiles.csv"), row => row.StartsWith("\"File\",\"BIG.BIN\""));
            Assert.Contains(rows("*pending.vhd - Orphans.csv"), row => row.StartsWith("\"File\",\"orphan.txt\""));
        }

        [Fact]
        public void StopScanEndsTheWholeScanAndTheReaderWorksOn()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
            {
                List<string> found = new List<string>();
                SysFile first = null;
                FolderFound onFolder = folder => found.Add(folder.FolderPath);
                using (ManualResetEventSlim firstFile = new ManualResetEventSlim())
                using (ManualResetEventSlim stopped = new ManualResetEventSlim())
                {
                    // The handler blocks the scan thread on the first file until the test has
                    // called StopScan, so the stop request arrives while the scan is still inside
                    // that callback.
                    FileFound onFile = file => { found.Add(file.FolderPath); if (!firstFile.IsSet) { first = file; firstFile.Set(); stopped.Wait(); } };
                    reader.eFolderFound += onFolder;
                    reader.eFileFound += onFile;
                    Task<bool> scan = Task.Run(() => reader.Scan(new FSReaderScanParams()));
                    // Each wait is bounded to 30 seconds, so a scan that never raises a file, or
                    // never ends, fails the test instead of hanging it.
                    Assert.True(firstFile.Wait(30000));
                    reader.StopScan();
                    stopped.Set();
                    Assert.True(scan.Wait(30000));
                    reader.eFolderFound -= onFolder;
                    reader.eFileFound -= onFile;
                }
                // Only NTFS paths were found, so the stop ended the whole scan before any other
                // partition was read.
                Assert.All(found, path => Assert.Contains(@"\Partition(NTFS)", path));
                // The file reached before the stop still exports byte for byte equal to its source
                // copy under data.
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath(first.Name)), ScanResult.Export(reader, first));

                // What the stopped scan found is read back, browsed and searched; Scan_old reads every partition.
                ScanResult again = ScanResult.Of(reader);
                // found holds every folder plus the one file recorded before blocking, so a rescan
                // reporting the same folders gives one fewer.
                Assert.Equal(found.Count - 1, again.Folders.Count);
                SysFolder docs = again.Folder(@"\Partition(NTFS)\docs");
                found.Clear();
                FileFound onFound = file => found.Add(file.Name);
                reader.eFileFound += onFound;
                // onFound stays subscribed through both GetFolderFiles and Search, so found
                // gathers the names raised by either call.
                Assert.True(reader.GetFolderFiles(docs.FolderID, docs.FolderPath));
                SearchReaderParams searchParams = new SearchReaderParams();
                searchParams.FoldersToSearch = again.Folders.Cast<object>().ToList();
                searchParams.TextToSearch = "SMALL";
                // From starts one day after DateTime.MinValue, because a range from MinValue
                // returns nothing, as RangeFromMinValueIsRefused checks.
                searchParams.From = new DateTime(1, 1, 2);
                searchParams.To = DateTime.MaxValue;
                reader.Search(searchParams);
                Assert.Equal(new[] { "small.txt", "small.txt" }, found);
                found.Clear();
                reader.eFolderFound += onFolder;
                FSReaderScanParams scanParams = new FSReaderScanParams();
                scanParams.TmpStoragePath = Path.GetTempPath();
                // Given a temp storage path, Scan_old reports the root folder of all four
                // partitions, even after the earlier scan was stopped inside NTFS.
                Assert.True(reader.Scan_old(scanParams));
                foreach (string root in new[] { "NTFS", "FAT32", "exFAT", "FAT16" })
                    Assert.Contains(found, path => path.EndsWith(@"\Partition(" + root + ")"));
            }
        }

        [Fact]
        public void DisposeClosesTheImage()
        {
            // Works on a unique copy, so deleting it cannot touch the shared unpacked image.
            string copy = Path.Combine(Path.GetTempPath(), "dispose-" + Guid.NewGuid() + ".vhd");
            File.Copy(TestImages.ImagePath("baddate.vhd"), copy);
            VHDReader reader = TestImages.Open(copy);
            reader.Dispose();
            byte[] buffer;
            // After Dispose a raw read at offset 0 fails, and the copy can then be deleted, which
            // shows the image file is no longer held open.
            Assert.False(reader.GetDataBufferFromDiskOffset(0, out buffer, 512));
            File.Delete(copy);
            Assert.False(File.Exists(copy));
        }
    }
}

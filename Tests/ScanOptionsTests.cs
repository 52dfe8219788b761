using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrinoVex.Storage.IO;
using PrinoVex.VHDStorage;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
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
                    Assert.Equal(5000, scan.File(@"\Partition(" + root + @")\$RECYCLE.BIN\S-1-5-21-1\report.txt").ActualSize);
                    Assert.DoesNotContain(scan.Files, f => f.FolderPath.Contains(@"\Partition(" + root + @")\$RECYCLE.BIN\") && f.Name.StartsWith("$"));
                }
            }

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
            Assert.Equal(2, reports.Sum(rows => rows.Count(row => row.StartsWith("\"File\",\"BAD.TXT\""))));
        }

        [Fact]
        public void StopScanFromAnotherThreadEndsTheScanEarly()
        {
            int allFiles;
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("lost.vhd")))
                allFiles = ScanResult.Of(reader).Files.Count;

            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("lost.vhd")))
            using (ManualResetEventSlim firstFile = new ManualResetEventSlim())
            using (ManualResetEventSlim stopped = new ManualResetEventSlim())
            {
                int files = 0;
                reader.eFileFound += file => { if (Interlocked.Increment(ref files) == 1) { firstFile.Set(); stopped.Wait(); } };
                Task<bool> scan = Task.Run(() => reader.Scan(new FSReaderScanParams()));
                Assert.True(firstFile.Wait(30000));
                reader.StopScan();
                stopped.Set();
                Assert.True(scan.Wait(30000));
                Assert.InRange(files, 1, allFiles / 2);
            }
        }

        [Fact]
        public void DisposeClosesTheImage()
        {
            string copy = Path.Combine(Path.GetTempPath(), "dispose-" + Guid.NewGuid() + ".vhd");
            File.Copy(TestImages.ImagePath("baddate.vhd"), copy);
            VHDReader reader = TestImages.Open(copy);
            reader.Dispose();
            byte[] buffer;
            Assert.False(reader.GetDataBufferFromDiskOffset(0, out buffer, 512));
            File.Delete(copy);
            Assert.False(File.Exists(copy));
        }
    }
}

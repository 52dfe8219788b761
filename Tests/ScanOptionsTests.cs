using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
                    Assert.Equal(21, ScanResult.Of(reader).File(@"\Partition(FAT16)\DOCS\BAD.TXT").ActualSize);
            }
            finally
            {
                ConfigurationSettings.IsErrorReportsGenerated = false;
            }
            string report = Directory.GetFiles("Reports", "*baddate.vhd - Scan Report(Failed Items).csv", SearchOption.AllDirectories)
                                     .Single(path => File.GetLastWriteTime(path) >= start);
            string[] rows = File.ReadAllLines(report);
            Assert.Equal(2, rows.Length);
            Assert.StartsWith("\"File\",\"BAD.TXT\"", rows[1]);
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

/*
 * Checks the Formatted scan on images whose partitions were reformatted. The old folder tree must
 * come back from each file system, and files of known types must be carved into Raw Files folders
 * and export byte for byte. NTFS data left under a FAT32 partition must be found only while
 * CrossFormatSupported is true, and Scan_old must cover every partition without a database.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrinoVex.VHDStorage;
using TORTEZA.FileSystemItems;
using Xunit;

namespace Security.Tests
{
    public class FormattedScanTests
    {
        /// <summary>
        /// Maps each carved-file category, which appears as a folder name under Raw Files, to the
        /// sample file whose bytes the carved file must equal.
        /// </summary>
        static readonly Dictionary<string, string> Samples = new Dictionary<string, string>
        {
            { "DOC", "letter.doc" }, { "DOCX", "report.docx" }, { "XLSX", "sheet.xlsx" }, { "MUSIC", "song.mp3" },
            { "WAV", "tone.wav" }, { "BMP", "picture.bmp" }, { "JPG", "photo.jpg" }, { "PDF", "paper.pdf" }
        };

        [Theory]
        [InlineData("FAT32", @"\DIR0\INNER\BIG.BIN")]
        [InlineData("FAT16", @"\DIR0\INNER\BIG.BIN")]
        [InlineData("exFAT", @"\DIR0\inner\big.bin")]
        public void ReformattedPartitionGivesItsFoldersAndCarvedFilesBack(string fileSystem, string bigFile)
        {
            string root = @"\Partition(" + fileSystem + ")";
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("formatted.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader, ScanType.Formatted);
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("big.bin")), ScanResult.Export(reader, scan.File(root + bigFile)));
                Assert.Equal(new System.DateTime(2024, 5, 6, 7, 8, 54),
                             scan.Files.Single(f => f.FolderPath.ToUpper().EndsWith(root.ToUpper() + @"\DIR0\SMALL.TXT")).Modified);
                foreach (KeyValuePair<string, string> sample in Samples)
                {
                    // Single requires exactly one carved file per category folder, so a duplicated
                    // carve fails just as a missing one does.
                    SysFile carved = scan.Files.Single(f => f.FolderPath.Contains(root + @"\Raw Files\" + sample.Key + @"\"));
                    Assert.Equal(File.ReadAllBytes(TestImages.DataPath(sample.Value)), ScanResult.Export(reader, carved));
                }
            }
        }

        [Fact]
        public void ReformattedNTFSGivesItsRecordsBack()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("formatted.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader, ScanType.Formatted);
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("big.bin")), ScanResult.Export(reader, scan.File(@"\Partition(NTFS)\keep\inner\big.bin")));
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("small.txt")), ScanResult.Export(reader, scan.File(@"\Partition(NTFS)\keep\small.txt")));
            }
        }

        [Fact]
        public void NTFSLeftOnAFAT32PartitionIsScannedAsNTFSOnlyWhenCrossFormatIsSupported()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("cross.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader, ScanType.Formatted);
                Assert.Equal(File.ReadAllBytes(TestImages.DataPath("big.bin")), ScanResult.Export(reader, scan.File(@"\Partition(NTFS)\keep\inner\big.bin")));
            }
            // With the setting turned off in a separate domain, the same image must yield no NTFS
            // files.
            Assert.Equal(0, CrossFormatOff.CountNTFSFiles(TestImages.ImagePath("cross.vhd")));
        }

        /// <summary>
        /// Scans in an application domain whose settings say CrossFormatSupported false: the code reads it from appSettings.
        /// </summary>
        public class CrossFormatOff : System.MarshalByRefObject
        {
            /// <summary>
            /// Copies the running configuration file with CrossFormatSupported switched to false,
            /// creates a new application domain on that copy, and runs the scan there, because a
            /// domain's appSettings come only from its own configuration file.
            /// </summary>
            public static int CountNTFSFiles(string imagePath)
            {
                string configuration = Path.Combine(Path.GetTempPath(), "cross-format-off.config");
                // Replace matches only this exact attribute text; if the setting is written any
                // other way, the copy keeps its original value.
                File.WriteAllText(configuration, File.ReadAllText(System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                    .Replace("\"CrossFormatSupported\" value=\"true\"", "\"CrossFormatSupported\" value=\"false\""));
                System.AppDomainSetup setup = new System.AppDomainSetup();
                setup.ApplicationBase = System.AppDomain.CurrentDomain.BaseDirectory;
                setup.ConfigurationFile = configuration;
                System.AppDomain domain = System.AppDomain.CreateDomain("CrossFormatOff", null, setup);
                try
                {
                    // Because the class derives from MarshalByRefObject, this returns a proxy, and
                    // Scan runs inside the new domain under its configuration.
                    CrossFormatOff scanner = (CrossFormatOff)domain.CreateInstanceAndUnwrap(typeof(CrossFormatOff).Assembly.FullName, typeof(CrossFormatOff).FullName);
                    return scanner.Scan(imagePath);
                }
                finally
                {
                    // Unloading in finally frees the domain and the assemblies it loaded, even
                    // when the scan throws.
                    System.AppDomain.Unload(domain);
                }
            }

            public int Scan(string imagePath)
            {
                using (VHDReader reader = TestImages.Open(imagePath))
                    return ScanResult.Of(reader, ScanType.Formatted).Files.Count(f => f.FolderPath.Contains(@"\Partition(NTFS)\"));
            }
        }

        [Fact]
        public void ScanOldScansEveryPartitionWithoutADatabase()
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("formatted.vhd")))
            {
                List<SysFile> files = new List<SysFile>();
                // Scan_old reports files only through eFileFound, so they are gathered into a list
                // here.
                TORTEZA.Storage.FileFound onFile = files.Add;
                reader.eFileFound += onFile;
                TORTEZA.FileSystemReader.FSReaderScanParams scanParams = new TORTEZA.FileSystemReader.FSReaderScanParams();
                scanParams.ScanType = ScanType.Formatted;
                scanParams.TmpStoragePath = Path.GetTempPath();
                Assert.True(reader.Scan_old(scanParams));
                // Each of the four reformatted partitions must yield its big.bin, with names
                // compared in lower case.
                foreach (string root in new[] { "NTFS", "FAT32", "FAT16", "exFAT" })
                    Assert.Contains(files, f => f.FolderPath.Contains(@"\Partition(" + root + @")\") && f.Name.ToLower() == "big.bin");
            }
        }
    }
}

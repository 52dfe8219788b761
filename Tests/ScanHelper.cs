/*
 * Collects what a reader raises during one scan into lists, and reads files back in chunks, so
 * tests can assert on the results. Of subscribes list-adding handlers, runs a synchronous Scan,
 * then unsubscribes. File and Folder pick a single item by path suffix. Export pulls a file's
 * bytes through repeated Read calls.
 */
using System.Collections.Generic;
using System.Linq;
using PrinoVex.VHDStorage;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;

namespace Security.Tests
{
    /// <summary>
    /// What one scan raised.
    /// </summary>
    public class ScanResult
    {
        public List<SysFolder> Folders = new List<SysFolder>();
        public List<SysFile> Files = new List<SysFile>();
        public List<int> Percents = new List<int>();
        public bool Succeeded;

        public static ScanResult Of(VHDReader reader, ScanType scanType = ScanType.Normal)
        {
            ScanResult result = new ScanResult();
            TORTEZA.Storage.FolderFound onFolder = result.Folders.Add;
            TORTEZA.Storage.FileFound onFile = result.Files.Add;
            TORTEZA.Storage.UpdateProgress onPercent = result.Percents.Add;
            reader.eFolderFound += onFolder;
            reader.eFileFound += onFile;
            reader.eUpdatePercent += onPercent;
            FSReaderScanParams scanParams = new FSReaderScanParams();
            scanParams.ScanType = scanType;
            // Scan returns only once the scan has ended, so the lists are complete here. The
            // handlers come off afterwards so that a later scan on the same reader does not add to
            // this result.
            result.Succeeded = reader.Scan(scanParams);
            reader.eFolderFound -= onFolder;
            reader.eFileFound -= onFile;
            reader.eUpdatePercent -= onPercent;
            return result;
        }

        public SysFile File(string pathEnd)
        {
            // Single throws when no file, or more than one, ends with pathEnd, so a suffix must
            // name exactly one item across all partitions.
            return Files.Single(f => f.FolderPath.EndsWith(pathEnd));
        }

        public SysFolder Folder(string pathEnd)
        {
            return Folders.Single(f => f.FolderPath.EndsWith(pathEnd));
        }

        /// <summary>
        /// Reads a file as a host exports it: Read until the whole file is there.
        /// </summary>
        public static byte[] Export(VHDReader reader, SysFile file, List<int> readSizes = null)
        {
            List<byte> bytes = new List<byte>();
            while (bytes.Count < file.ActualSize)
            {
                byte[] buffer;
                int read = reader.Read(file.FileID, out buffer, bytes.Count, Common.ExportBufferSize, file.FolderPath);
                // A read of zero or less ends the loop, so the result can be shorter than
                // ActualSize.
                if (read <= 0)
                    break;
                if (readSizes != null)
                    readSizes.Add(read);
                // Each read starts at the byte count gathered so far. The last chunk is cut to
                // what remains: with 100 bytes left and a larger read, only 100 are kept.
                bytes.AddRange(buffer.Take((int)System.Math.Min(read, file.ActualSize - bytes.Count)));
            }
            return bytes.ToArray();
        }
    }
}

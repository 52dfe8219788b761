/*
 * Unpacks gzipped test images from the data folder beside the test binaries into a per-process
 * temporary folder on first request, and opens a VHDReader on an image path. Later requests for
 * the same image reuse the file already unpacked.
 */
using System;
using System.IO;
using System.IO.Compression;
using PrinoVex.VHDStorage;
using TORTEZA.Storage;

namespace Security.Tests
{
    /// <summary>
    /// The gzipped test images under data/, unpacked once into a temporary folder.
    /// </summary>
    public static class TestImages
    {
        /// <summary>
        /// Named with the process id, so test runs going on at the same time never share unpacked
        /// images.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "security-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        public static string DataPath(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        public static string ImagePath(string name)
        {
            string path = Path.Combine(Folder, name);
            // Locking on the static folder string makes unpacking one at a time across tests
            // running in parallel, so each image is written only once.
            lock (Folder)
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Folder);
                    using (FileStream source = File.OpenRead(DataPath(name + ".gz")))
                    using (GZipStream gzip = new GZipStream(source, CompressionMode.Decompress))
                    using (FileStream target = File.Create(path + ".part"))
                        gzip.CopyTo(target);
                    // Writing to a .part file and then moving it into place means File.Exists only
                    // ever sees a complete image, even if an earlier unpack stopped midway.
                    File.Move(path + ".part", path);
                }
            }
            return path;
        }

        public static VHDReader Open(string path)
        {
            StorageParams storageParams = new StorageParams();
            storageParams.FileSystemReaderParams = new FileSystemReaderParams();
            storageParams.FileSystemReaderParams.DriveFilePath = path;
            return new VHDReader(storageParams);
        }
    }
}

/*
 * Runs one command from the command line against a VHD image and prints what the reader reports.
 * Every command opens the image through OpenImage inside a using block, so the reader is disposed
 * even when the command throws. The ls, export and search commands first run a full scan through
 * ScanImage and pick the wanted folder or file out of the scan's callbacks. They then call the
 * reader again with what they picked. Any exception, including a malformed command line, ends in
 * Main as a message on standard error and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using GalneVan.Tools.SysButton;
using GalneVan.Widgets.BriroNex.Contacts;
using PrinoVex.VHDStorage;
using PrinoVex.VHDStorage.Core;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;

namespace Example
{
    /// <summary>
    /// Does the host's part: opens an image, runs one command on it, prints what it finds.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// This same text is the message of every usage error, so it is what the user sees after
        /// "error: " when a command or argument is missing.
        /// </summary>
        const string Usage = "usage: Example partitions IMAGE | scan IMAGE [--formatted] [--deleted-partitions] | " +
                             "ls IMAGE FOLDERPATH | export IMAGE FILEPATH OUTFILE | " +
                             "search IMAGE TEXT [--created|--modified|--accessed FROM TO] | controls; " +
                             "ls, export and search (after a date option) take scan's options, which a path that such a scan printed needs";

        /// <summary>
        /// Returns the process exit code: 0 from a command that completes, 1 from any exception
        /// that a command throws.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // With no arguments the command is null, which falls to the default case and so to
                // the usage error.
                string command = args.Length > 0 ? args[0] : null;
                switch (command)
                {
                    case "partitions":
                        return Partitions(args);
                    case "scan":
                        return Scan(args);
                    case "ls":
                        return List(args);
                    case "export":
                        return Export(args);
                    case "search":
                        return Search(args);
                    case "controls":
                        return Controls();
                    default:
                        throw new ArgumentException(Usage);
                }
            }
            catch (Exception ex)
            {
                // Only the message is printed, so a usage error shows the Usage text and nothing
                // else.
                Console.Error.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Returns the argument at index, or throws the usage error when the command line is too
        /// short; index 0 is always the command itself.
        /// </summary>
        static string Argument(string[] args, int index)
        {
            if (args.Length <= index)
                throw new ArgumentException(Usage);
            return args[index];
        }

        /// <summary>
        /// Opens the image as a host does; a missing file or one that is no VHD is refused.
        /// </summary>
        static VHDReader OpenImage(string imagePath)
        {
            // The file is checked here so that a wrong path gets its own message before the reader
            // is built.
            if (!File.Exists(imagePath))
                throw new ArgumentException("no such file: " + imagePath);
            StorageParams storageParams = new StorageParams();
            storageParams.FileSystemReaderParams = new FileSystemReaderParams();
            storageParams.FileSystemReaderParams.DriveFilePath = imagePath;
            VHDReader reader = new VHDReader(storageParams);
            // A reader whose type is None did not recognise the file as a VHD.
            if (reader.CurrentVHDType == VHDTypeEnum.None)
            {
                // The reader is disposed here because the caller's using block never receives it
                // when this method throws.
                reader.Dispose();
                throw new ArgumentException("not a VHD image: " + imagePath);
            }
            return reader;
        }

        static int Partitions(string[] args)
        {
            using (VHDReader reader = OpenImage(Argument(args, 1)))
            {
                Console.WriteLine("VHD " + reader.CurrentVHDType);
                // A null result is treated as no partitions, so the count line still prints 0.
                PartitionInfo[] partitions = reader.GetPartitions() ?? new PartitionInfo[0];
                foreach (PartitionInfo partition in partitions)
                {
                    // The type is printed as two hex digits, and the file system name is
                    // left-aligned in five columns. A partition whose WMI label equals
                    // FileSystemConstants.LPARTITION is marked as a lost partition.
                    Console.WriteLine(string.Format("type 0x{0:X2} {1,-5} offset {2,10} size {3,10} label {4}{5}",
                        (int)partition.FileSystemType, FileSystemName(partition.BootSector), partition.Offset,
                        partition.TotalSpace, partition.PartitionLabel,
                        partition.PartitionLabelWMI == FileSystemConstants.LPARTITION ? " (lost partition)" : ""));
                }
                Console.WriteLine(partitions.Length + " partition(s)");
            }
            return 0;
        }

        /// <summary>
        /// Scans every partition of the image as the options ask; folders and files are handed to the callbacks as found.
        /// Ctrl+C stops the scan, which then ends with what it found so far.
        /// </summary>
        static void ScanImage(VHDReader reader, string[] args, FolderFound onFolder, FileFound onFile)
        {
            // Options are looked up anywhere after the command, so they may follow the other
            // arguments in any order. An index greater than 0 skips the command word at index 0.
            FSReaderScanParams scanParams = new FSReaderScanParams();
            scanParams.ScanType = Array.IndexOf(args, "--formatted") > 0 ? ScanType.Formatted : ScanType.Normal;
            scanParams.isDeletedPartitionScan = Array.IndexOf(args, "--deleted-partitions") > 0;
            // The reader's temporary storage goes in a folder under the program's base directory.
            scanParams.TmpStoragePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Common.TempStorageFolderName);
            // Setting e.Cancel keeps the process alive after Ctrl+C, so Scan returns normally with
            // the items found before StopScan took effect.
            ConsoleCancelEventHandler onCancel = (sender, e) => { e.Cancel = true; reader.StopScan(); Console.Error.WriteLine("scan stopped"); };
            reader.eFolderFound += onFolder;
            reader.eFileFound += onFile;
            // The handlers are attached only for the span of the scan. Later calls to the reader
            // therefore do not reach the scan's callbacks, and a later Ctrl+C is not routed to
            // StopScan.
            Console.CancelKeyPress += onCancel;
            bool scanned = reader.Scan(scanParams);
            Console.CancelKeyPress -= onCancel;
            reader.eFolderFound -= onFolder;
            reader.eFileFound -= onFile;
            // The failure is thrown only after every handler is detached, so a failed scan leaves
            // no subscription behind.
            if (!scanned)
                throw new InvalidOperationException("the scan failed");
        }

        static void PrintFile(SysFile file)
        {
            // A file line gives path, size and modified time, with a trailing D when the item is
            // deleted.
            Console.WriteLine(string.Format("file   {0} {1} {2:yyyy-MM-dd HH:mm:ss}{3}", file.FolderPath, file.ActualSize,
                                            file.Modified, file.Deleted ? " D" : ""));
        }

        static int Scan(string[] args)
        {
            using (VHDReader reader = OpenImage(Argument(args, 1)))
                ScanImage(reader, args,
                          folder => Console.WriteLine("folder " + folder.FolderPath + (folder.Deleted ? " D" : "")),
                          PrintFile);
            return 0;
        }

        /// <summary>
        /// Scans, then lists the files of one folder as the scan database holds them.
        /// </summary>
        static int List(string[] args)
        {
            string folderPath = Argument(args, 2);
            using (VHDReader reader = OpenImage(Argument(args, 1)))
            {
                SysFolder found = null;
                // The last folder whose path matches exactly wins, and files are ignored during
                // this scan.
                ScanImage(reader, args, folder => { if (folder.FolderPath == folderPath) found = folder; }, file => { });
                if (found == null)
                    throw new ArgumentException("no such folder: " + folderPath);
                // PrintFile is attached only now, after the scan's handlers are gone. Only the
                // files reported through eFileFound during GetFolderFiles are printed.
                reader.eFileFound += PrintFile;
                reader.GetFolderFiles(found.FolderID, found.FolderPath);
            }
            return 0;
        }

        /// <summary>
        /// Scans, then reads one file's bytes until the whole file is read, as a host does.
        /// </summary>
        static int Export(string[] args)
        {
            string filePath = Argument(args, 2);
            string outFile = Argument(args, 3);
            using (VHDReader reader = OpenImage(Argument(args, 1)))
            {
                SysFile found = null;
                // The path must match the scanned file's FolderPath exactly, including the
                // partition prefix that the scan printed.
                ScanImage(reader, args, folder => { }, file => { if (file.FolderPath == filePath) found = file; });
                if (found == null)
                    throw new ArgumentException("no such file: " + filePath);

                // Counts bytes already written, and doubles as the file offset passed to the next
                // Read.
                long written = 0;
                using (FileStream output = File.Create(outFile))
                {
                    // An empty file never enters the loop, and an empty output file is created.
                    while (written < found.ActualSize)
                    {
                        byte[] buffer;
                        // Each call asks for up to Common.ExportBufferSize bytes at offset
                        // written, in the file identified by its FileID and path.
                        int read = reader.Read(found.FileID, out buffer, written, Common.ExportBufferSize, found.FolderPath);
                        // A read that returns nothing ends the export early, and the size check
                        // below then reports it.
                        if (read <= 0)
                            break;
                        // The last read may return more than the file has left. For example, with
                        // 10000 bytes to export and 4096-byte reads, the third read is cut to 1808
                        // so that written ends at exactly 10000.
                        read = (int)Math.Min(read, found.ActualSize - written);
                        output.Write(buffer, 0, read);
                        written += read;
                    }
                }
                Console.WriteLine(string.Format("exported {0} of {1} bytes to {2}", written, found.ActualSize, outFile));
                // The summary line is printed first, so a partial export still states how many
                // bytes reached the output file.
                if (written != found.ActualSize)
                    throw new InvalidOperationException("the file could not be read whole");
            }
            return 0;
        }

        /// <summary>
        /// Scans, then searches every folder found for files whose name holds the text; a date option and its range
        /// (yyyy-MM-dd) keep only files whose date of that kind falls in it. Without one, any date will do.
        /// </summary>
        static int Search(string[] args)
        {
            SearchReaderParams searchParams = new SearchReaderParams();
            searchParams.TextToSearch = Argument(args, 2);
            searchParams.FilterType = SearchFilterType.All;
            // With no date option the filter is All, and From and To are set to a span wide enough
            // for any date.
            searchParams.From = new DateTime(1, 1, 2);
            searchParams.To = DateTime.MaxValue;
            if (args.Length > 3)
            {
                string[] filters = { "--created", "--modified", "--accessed" };
                // The fourth argument must be one of the three date options. Its position in
                // filters picks the SearchFilterType at the same position in the array below.
                int filter = Array.IndexOf(filters, args[3]);
                if (filter < 0)
                    throw new ArgumentException(Usage);
                // Both dates are then required; a missing one gives the usage error and a
                // malformed one gives ParseDate's error.
                searchParams.FilterType = new[] { SearchFilterType.DateCreated, SearchFilterType.DateModified, SearchFilterType.DateAccessed }[filter];
                searchParams.From = ParseDate(Argument(args, 4));
                searchParams.To = ParseDate(Argument(args, 5));
            }

            using (VHDReader reader = OpenImage(Argument(args, 1)))
            {
                // Every folder the scan reports is added, so the search covers the whole scanned
                // tree.
                searchParams.FoldersToSearch = new List<object>();
                ScanImage(reader, args, folder => searchParams.FoldersToSearch.Add(folder), file => { });
                // Matches are printed through eFileFound during Search; the scan's own files are
                // not, because PrintFile is attached only after it.
                reader.eFileFound += PrintFile;
                reader.Search(searchParams);
            }
            return 0;
        }

        static DateTime ParseDate(string text)
        {
            DateTime date;
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
                throw new ArgumentException("not a date (yyyy-MM-dd): " + text);
            return date;
        }

        /// <summary>
        /// The file system that a partition's boot sector names.
        /// </summary>
        static string FileSystemName(byte[] bootSector)
        {
            // The ASCII reads below reach at most byte 0x56, so any buffer of 512 bytes or more is
            // read in range.
            if (bootSector == null || bootSector.Length < 512)
                return "?";
            // NTFS and exFAT are checked first, at the name field that starts at byte 3.
            if (Encoding.ASCII.GetString(bootSector, 3, 4) == "NTFS")
                return "NTFS";
            if (Encoding.ASCII.GetString(bootSector, 3, 5) == "EXFAT")
                return "exFAT";
            // FAT32 and FAT16 keep their type string at different offsets, so each is checked at
            // its own place.
            if (Encoding.ASCII.GetString(bootSector, 0x52, 5) == "FAT32")
                return "FAT32";
            if (Encoding.ASCII.GetString(bootSector, 0x36, 5) == "FAT16")
                return "FAT16";
            return "?";
        }

        /// <summary>
        /// A small window: a ToolStrip drawn by MySR, and a SysButton that closes the window.
        /// </summary>
        public static Form CreateControlsForm()
        {
            Form form = new Form();
            form.Text = "Security controls";
            form.Width = 320;
            form.Height = 160;

            // The toolbar's buttons have no handlers; only the close button does anything.
            ToolStrip toolStrip = new ToolStrip();
            toolStrip.Renderer = new MySR();
            toolStrip.Items.Add(new ToolStripButton("Scan"));
            toolStrip.Items.Add(new ToolStripButton("Export"));
            toolStrip.Items.Add(new ToolStripButton("Search"));

            SysButton closeButton = new SysButton();
            closeButton.Text = "Close";
            closeButton.Left = 110;
            closeButton.Top = 60;
            closeButton.Click += delegate { form.Close(); };

            // The button is added before the toolbar, so the form's Controls collection lists the
            // button first.
            form.Controls.Add(closeButton);
            form.Controls.Add(toolStrip);
            return form;
        }

        static int Controls()
        {
            // Application.Run blocks until the window is closed, and only then does the command
            // return 0.
            Application.Run(CreateControlsForm());
            return 0;
        }
    }
}

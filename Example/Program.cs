using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using GalneVan.Tools.SysButton;
using GalneVan.Widgets.BriroNex.Contacts;
using PrinoVex.VHDStorage;
using PrinoVex.VHDStorage.Core;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;

namespace Example
{
    /// <summary>
    /// Does the host's part: opens an image, runs one command on it, prints what it finds.
    /// </summary>
    public static class Program
    {
        const string Usage = "usage: Example partitions IMAGE | controls";

        public static int Main(string[] args)
        {
            try
            {
                string command = args.Length > 0 ? args[0] : null;
                switch (command)
                {
                    case "partitions":
                        return Partitions(args);
                    case "controls":
                        return Controls();
                    default:
                        throw new ArgumentException(Usage);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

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
            if (!File.Exists(imagePath))
                throw new ArgumentException("no such file: " + imagePath);
            StorageParams storageParams = new StorageParams();
            storageParams.FileSystemReaderParams = new FileSystemReaderParams();
            storageParams.FileSystemReaderParams.DriveFilePath = imagePath;
            VHDReader reader = new VHDReader(storageParams);
            if (reader.CurrentVHDType == VHDTypeEnum.None)
            {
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
                PartitionInfo[] partitions = reader.GetPartitions() ?? new PartitionInfo[0];
                foreach (PartitionInfo partition in partitions)
                {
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
        /// The file system that a partition's boot sector names.
        /// </summary>
        static string FileSystemName(byte[] bootSector)
        {
            if (bootSector == null || bootSector.Length < 512)
                return "?";
            if (Encoding.ASCII.GetString(bootSector, 3, 4) == "NTFS")
                return "NTFS";
            if (Encoding.ASCII.GetString(bootSector, 3, 5) == "EXFAT")
                return "exFAT";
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

            form.Controls.Add(closeButton);
            form.Controls.Add(toolStrip);
            return form;
        }

        static int Controls()
        {
            Application.Run(CreateControlsForm());
            return 0;
        }
    }
}

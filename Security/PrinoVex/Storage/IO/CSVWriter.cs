/*
 * Writes one CSV row per scanned file or folder, together with the error that came with it. The
 * constructor prepares the file and its header once. Each AddRow call then appends a row by
 * opening and closing the file, so rows already written are kept even if the process stops.
 */
using System;
using System.IO;
using TORTEZA.FileSystemItems;

namespace PrinoVex.Storage.IO
{
    /// <summary>
    /// A CSV report: one row for each file or folder added, with the error that came with it.
    /// </summary>
    public class CSVWriter
    {
        public const string Header = "Type,Name,Path,Node Number,Parent Node Number,Size,Deleted,Error";
        private readonly string _filePath;

        /// <summary>
        /// Creates the file, and its folder, with the header row; a report that exists already keeps its rows.
        /// </summary>
        public CSVWriter(string filePath)
        {
            // The directory of the full path is created first, so a report path in a missing
            // folder still works.
            _filePath = filePath;
            string directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // AppendText creates a missing file; the header is written only when the file is still
            // empty, so reopening an existing report adds no second header.
            using (StreamWriter writer = File.AppendText(_filePath))
                if (writer.BaseStream.Length == 0)
                    writer.WriteLine(Header);
        }

        public void AddRow(object item)
        {
            AddRow(item, string.Empty);
        }

        /// <summary>
        /// Only SysFile and SysFolder produce a row; any other object, including null, writes
        /// nothing.
        /// </summary>
        public void AddRow(object item, string error)
        {
            string row = null;
            SysFile file = item as SysFile;
            SysFolder folder = item as SysFolder;
            // A missing FileID or parent ID leaves that node column empty instead of failing.
            if (file != null)
                row = Join("File", file.Name, file.FolderPath, file.FileID == null ? "" : file.FileID.FileNodeNumber.ToString(),
                           file.FileID == null || file.FileID.ParentFolderID == null ? "" : file.FileID.ParentFolderID.FolderNodeNumber.ToString(),
                           file.ActualSize.ToString(), file.Deleted.ToString(), error);
            else if (folder != null)
                row = Join("Folder", folder.Name, folder.FolderPath, folder.FolderID == null ? "" : folder.FolderID.FolderNodeNumber.ToString(),
                           folder.ParentFolderID.ToString(), "", folder.Deleted.ToString(), error);
            // The lock serialises appends from several threads so that rows do not interleave.
            if (row != null)
                lock (this)
                    File.AppendAllText(_filePath, row + Environment.NewLine);
        }

        /// <summary>
        /// Every field is quoted and inner quotes are doubled, so commas and quotes in names stay
        /// in one column; for example a"b becomes "a""b". A null field becomes "".
        /// </summary>
        private static string Join(params string[] values)
        {
            for (int index = 0; index < values.Length; index++)
                values[index] = "\"" + (values[index] ?? string.Empty).Replace("\"", "\"\"") + "\"";
            return string.Join(",", values);
        }
    }
}

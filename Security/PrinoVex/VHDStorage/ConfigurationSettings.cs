using System;
using System.Configuration;

namespace PrinoVex.VHDStorage
{
    /// <summary>
    /// Settings read once from the host's appSettings; a host or a test may change them afterwards.
    /// </summary>
    public static class ConfigurationSettings
    {
        public static bool IsGPTSupported { get; set; } = ReadBoolean("IsGPTSupported");
        public static bool IsFAT16Supported { get; set; } = ReadBoolean("IsFAT16Supported");
        public static bool IsDataBaseMode { get; set; } = ReadBoolean("IsDataBaseMode");
        public static bool IsRecycledBinFileNameShown { get; set; } = ReadBoolean("IsRecycledBinFileNameShown");
        public static bool IsErrorReportsGenerated { get; set; } = ReadBoolean("IsErrorReportsGenerated");
        public static bool IsCSVReportGeneratedForNTFS { get; set; } = ReadBoolean("IsCSVReportGeneratedForNTFS");
        public static bool IsCSVReportGeneratedForFAT32 { get; set; } = ReadBoolean("IsCSVReportGeneratedForFAT32");
        public static bool IsReportGeneratedForOrphans { get; set; } = ReadBoolean("IsReportGeneratedForOrphans");
        /// <summary>
        /// Which $DATA attribute of an MFT record, counted from 1, holds the file's data.
        /// </summary>
        public static int ConsiderNTFSDataAttributeIndex { get; set; } = int.Parse(ConfigurationManager.AppSettings["ConsiderNTFSDataAttributeIndex"]);
        /// <summary>
        /// Longest data run, in bytes, that an export reads at once; longer runs are cut into pieces of this size.
        /// </summary>
        public static long DefaultChunckSizeToWrite { get; set; } = long.Parse(ConfigurationManager.AppSettings["DefaultChunckSizeToWrite"]);
        /// <summary>
        /// Largest raw file, in bytes, that carving looks for the end of.
        /// </summary>
        public static long MaxSizeForCarving { get; set; } = long.Parse(ConfigurationManager.AppSettings["MaxSizeForCarving"]);

        /// <summary>
        /// Now, in a form that a file name may hold.
        /// </summary>
        public static string GetDateTimeForReports()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        }

        private static bool ReadBoolean(string key)
        {
            return bool.Parse(ConfigurationManager.AppSettings[key]);
        }
    }
}

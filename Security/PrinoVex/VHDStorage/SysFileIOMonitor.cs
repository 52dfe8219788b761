/*
 * Keeps one shared object that reads a file's data in chunks and remembers how far each file has
 * been read. The first call for a file reads a run of back-to-back data runs from the start of the
 * run list. Each later call reads one more run. CurrentSysFileOperation and TotalReadCount carry
 * the progress from one call to the next. Instance() sets both back to their start values.
 */
using TORTEZA.FileSystemItems;
using PrinoVex.IO;
using System;
using System.Collections.Generic;

namespace PrinoVex.VHDStorage
{
    public class SysFileIOMonitor
    {
        /// <summary>
        /// The one shared object; Instance() creates it and Reset() sets it back to its start
        /// values.
        /// </summary>
        private static SysFileIOMonitor _instance;
        public enum SysFileOperation
        {
            InProgress = 0,
            Completed = 1,
            Failed = 2,
            None = 3
        }

        public SysFile CurrentSysFile { get; set; }
        public SysFileOperation CurrentSysFileOperation { get; set; }
        /// <summary>
        /// Amount of data handed out so far for the current file. Initialize sets it to -1 and
        /// Instance() sets it to 0.
        /// </summary>
        public long TotalReadCount { get; set; }
        /// <summary>
        /// Used only by the first-chunk branch; later chunks are read through the SysReader
        /// argument instead.
        /// </summary>
        public VHDReader StorageReaderInstance { get; set; }

        private SysFileIOMonitor()
        {
        }
        /// <summary>
        /// Every call resets the operation to None and the count to 0, not only the first one, so
        /// fetching the object part-way through a file starts that file again.
        /// </summary>
        public static SysFileIOMonitor Instance()
        {
            if (_instance == null)
            {
                _instance = new SysFileIOMonitor();
                _instance.Initialize();
            }

            _instance.CurrentSysFileOperation = SysFileOperation.None;
            _instance.TotalReadCount = 0;

            return _instance;
        }

        /// <summary>
        /// Resets the shared object, not the one it is called on, and returns true in every case.
        /// </summary>
        public bool Reset()
        {
            bool result = true;
            if (_instance != null)
                _instance.Initialize();
            return result;
        }

        /// <summary>
        /// Returns false if no data was read or an exception was thrown. The exception is
        /// swallowed, so dataBuffer may still be null.
        /// </summary>
        public bool GetDataBufferFromNonResidentData(SysReader sysStorageReaderInstance , SysFile currentFile, out byte[] dataBuffer , ref long NumberOfRunsRead)
        {
            bool ret = false;
            dataBuffer = null;
            try
            {
                if (CurrentSysFileOperation == SysFileOperation.None)
                {
                    List<DataRunAttribute> items = currentFile.VMReaderStream as List<DataRunAttribute>;

                    // The caller's run count is skipped from the front of the run list, which stays
                    // whole; index 0 of what is left is the first unread run.
                    items = items.GetRange((int)NumberOfRunsRead, items.Count - (int)NumberOfRunsRead);

                    long RequireLength = 0;
                    long VCNOffset = items[0].VCNOffset;
                    foreach (DataRunAttribute item in items)
                    {
                        // This check runs before a run is added, so the last run taken can push
                        // RequireLength past the export buffer size.
                        if (RequireLength >= Common.ExportBufferSize)
                            break;
                        // Runs are taken only while each one starts where the previous one ended.
                        // Example: (VCN 0, length 4), (4, 4), (20, 4) gives RequireLength 8 and
                        // NumberOfRunsRead 2. The third run stops the loop because 20 is not 8.
                        if (VCNOffset == item.VCNOffset)
                        {
                            RequireLength += item.ClusterLength ;
                            VCNOffset = item.VCNOffset + item.ClusterLength;
                            // The caller keeps this count and passes it back, so the next call
                            // skips every run read so far.
                            NumberOfRunsRead = NumberOfRunsRead + 1;
                        }
                        else
                            break;
                    }

                    // The read starts at the first unread run's VCNOffset.
                    long LCN = items[0].VCNOffset;
                    long actualRequireLength = RequireLength;
                    // The read is cut to the file's size, so slack in the last cluster is not
                    // returned.
                    if (actualRequireLength > currentFile.ActualSize)
                        actualRequireLength = currentFile.ActualSize;
                    ret = StorageReaderInstance.GetDataBufferFromDiskOffset(LCN, out dataBuffer, (int)actualRequireLength);
                    // The count is set to this buffer's length rather than added to it. The next
                    // branch counts onward from there.
                    TotalReadCount = 0;
                    TotalReadCount += dataBuffer.Length;
                    // If the whole file came back in one read, the state returns to None;
                    // otherwise the next call takes the run-by-run branch.
                    if (TotalReadCount == currentFile.ActualSize)
                    {
                        CurrentSysFileOperation = SysFileOperation.None;
                        TotalReadCount = 0;
                    }
                    else
                        CurrentSysFileOperation = SysFileOperation.InProgress;
                }
                else if (CurrentSysFileOperation == SysFileOperation.InProgress)
                {
                    if (TotalReadCount < currentFile.ActualSize)
                    {
                        long dataRunTotalLength = 0;
                        bool canStartReading = false;
                        // Running totals of run lengths find the run just after the data already
                        // read. Example: lengths 8, 8, 8 with TotalReadCount 8 match after the
                        // first run, so the second run is read.
                        foreach (DataRunAttribute item in currentFile.VMReaderStream as List<DataRunAttribute>)
                        {
                            dataRunTotalLength += item.ClusterLength;
                            if (dataRunTotalLength == TotalReadCount)
                            {
                                canStartReading = true;
                            }
                            else if (canStartReading)
                            {
                                // The state returns to None once the runs read so far cover the
                                // file's size.
                                if (dataRunTotalLength >= currentFile.ActualSize)
                                    CurrentSysFileOperation = SysFileOperation.None;
                                else
                                    CurrentSysFileOperation = SysFileOperation.InProgress;
                                // The last run's slack beyond the file's size is not read.
                                long length = Math.Min(item.ClusterLength, currentFile.ActualSize - TotalReadCount);
                                ret = sysStorageReaderInstance.Read(out  dataBuffer, item.VCNOffset, (int)length);
                                TotalReadCount += length;
                                return ret;
                            }
                        }
                    }
                }
                
            }
            catch (Exception)
            { }
            return ret;       
        }
        /// <summary>
        /// Leaves TotalReadCount at -1, unlike the 0 that Instance() sets.
        /// </summary>
        private void Initialize()
        {
            CurrentSysFileOperation = SysFileOperation.None;
            CurrentSysFile = null;
            TotalReadCount = -1;
        }
    }
}

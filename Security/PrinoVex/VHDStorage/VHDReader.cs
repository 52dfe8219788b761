using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Data;
using log4net;
using PrinoVex.VHDStorage.Core;

using PrinoVex.IO;
using PrinoVex.VHDStorage;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;
using TORTEZA.FileSystemItems;
using StorageDAL;

using Logger = log4net.ILog;


namespace PrinoVex.VHDStorage
{
    /// <summary>
    /// Implements IStorageReader over one image file. An instance owns one SysReader and the
    /// file-system readers built on it, and Dispose releases both.
    /// </summary>
    public class VHDReader : TORTEZA.Storage.IStorageReader, IDisposable
    {
        /// <summary>
        /// The footer is the last 512 bytes of the image, and ReadVHDFooter reads it from
        /// GetLength() - 512.
        /// </summary>
        const short HardDiskFooterStructureSize = 512;
        /// <summary>
        /// ReadHeader reads a block of this size at byte 512 and rejects anything shorter.
        /// </summary>
        const short DynamicHeaderSize = 512;
        const short DefaultBlockSize = 4096;
        /// <summary>
        /// Enough for GetGPTEntries, which starts at 0x400 and reads up to 128 entries of 128 bytes
        /// each: 0x400 + 128 × 128 = 1024 + 16384 = 17408. The first 512 bytes of the same read are
        /// the MBR that ReadPartitions parses.
        /// </summary>
        const int GPTReadRequiredLength = 17408;

        int _chunkRatio = -1;
        long _currentReadBytes = 0;
        StorageParams _objStorageParams = null;
        PartitionInfo[] _partitionTable = null;
        string _tempStoragePath = null;
        Dictionary<string, TORTEZA.FileSystemReader.IFileSystemReader> _fileSystemReaders = null;

        private Stopwatch _stopWatch = new Stopwatch();
        private static readonly Logger Logger = LogManager.GetLogger(typeof(VHDReader));
        /// <summary>
        /// Byte offsets of every partition already accepted. The MBR, extended, GPT and
        /// deleted-partition passes all share it, so one volume is listed once. It is created
        /// lazily and never cleared.
        /// </summary>
        private HashSet<long> _partitionOffsets = null;
        /// <summary>
        /// Offsets of extended partitions whose boot record has already been read. A boot record
        /// that points back to an earlier one therefore cannot make ReadExtendedPartitions loop
        /// forever.
        /// </summary>
        private HashSet<long> _partitionExtendedOffsets = null;
        /// <summary>
        /// Static, so every VHDReader in the process shares the last reported percentage.
        /// RaisePercentageEvent reports only values above it, and several methods reset it to 0.
        /// </summary>
        static int CurrentPercentage = 0;

        /// <summary>
        /// Set by Scan from StorageDAL's Instance(). Any method that reaches the database before a
        /// Scan finds it null.
        /// </summary>
        public StorageDAL.DataAccessLayerClass _DALInstance = null;

        /// <summary>
        /// True only while Scan runs. Together with m_isDataBaseExists being false, it gates every
        /// database insert made from found events.
        /// </summary>
        public bool _scanningModeOn = false;

        /// <summary>
        /// Null until ReadVHDFooter finds a valid cookie. For dynamic images,
        /// GetDataBufferFromDiskOffset adds its DataOffset to every block address.
        /// </summary>
        private HardDiskFooterStructure? _vhdFooter = null;
        private DynamicAndDifferencingDiskHeaderStructure? _dynamicOrDifferencingHeader = null;
        /// <summary>
        /// Stays None when the footer is missing or invalid; GetDataBufferFromDiskOffset then
        /// matches neither branch, so every disk read fails.
        /// </summary>
        private VHDTypeEnum _vhdType = VHDTypeEnum.None;
        private long _dataOffset = -1;
        private long _tableOffset = -1;
        private uint _maxTableEntries = 0;
        private uint _blockSize = 0;
        private int driveLetter = 90;
        /// <summary>
        /// Start sector of the extended partition found in the primary table. Logical entries typed
        /// Extended_13H are placed relative to it, not relative to the boot record that lists them.
        /// </summary>
        private long Extended13HBlock_OffsetInSector = 0;
        /// <summary>
        /// BAT entries in host order, one per block. An entry of uint.MaxValue marks a block with
        /// no data, and reads return zeros for it.
        /// </summary>
        private uint[] _blockAllocationTable = null;
        /// <summary>
        /// True only while Scan runs. Outside that window, IsFileDeleted and IsFolderDeleted hold
        /// nothing back.
        /// </summary>
        private bool _isScanningInProgress = false;

        /// <summary>
        /// Static, so all readers share the file currently being streamed. The Read paths compare
        /// its FileNodeNumber with the requested file to tell a new transfer from a continuation.
        /// </summary>
        public static SysFile m_objActiveTransferFile = new SysFile();
        /// <summary>
        /// Clusters already delivered for m_objActiveTransferFile. It is passed by ref to
        /// GetDataBufferFromNonResidentData so each call resumes where the last one stopped, and it
        /// is reset to 0 when a different file is read.
        /// </summary>
        private long NumberOfClustersRead = 0;
        private string _readerId = null;

        /// <summary>
        /// Opens the image, then reads the footer, the dynamic header and the BAT, and only then
        /// the partitions. The order matters because partition parsing reads through
        /// GetDataBufferFromDiskOffset, which needs the BAT for dynamic images.
        /// </summary>
        public VHDReader(StorageParams p_objStorageParams)
        {
            // log4net is configured on every construction, before anything is logged.
            log4net.Config.DOMConfigurator.Configure();
            _objStorageParams = p_objStorageParams;

            // A missing file or a failed open stops construction with an exception that carries
            // the path.
            if (!Open())
                throw new NotImplementedException(FilePath + " open error.");
            // ReaderID must exist before ReadPartitions runs, because ReadPartialInformation
            // builds each PartitionId from it.
            ReaderID = System.Guid.NewGuid().ToString();

            if (eUpdatePercent != null)
                eUpdatePercent(0);

            // Without a valid footer nothing more is read: _partitionTable stays null and
            // GetPartitions returns null.
            if (ReadVHDFooter(out _vhdFooter, out _vhdType) == true)
            {
                // Only dynamic and differencing images carry a dynamic header and BAT. Fixed
                // images map disk offsets straight to file offsets.
                if (CurrentVHDType == VHDTypeEnum.Dynamic ||
                    CurrentVHDType == VHDTypeEnum.Differencing)
                {
                    if (ReadHeader(out _tableOffset, out _maxTableEntries, out _blockSize) == true)
                    {
                        // The BAT is read only when its offset lies inside the file. Otherwise
                        // _blockAllocationTable stays null and dynamic reads in
                        // GetDataBufferFromDiskOffset fail.
                        if (_tableOffset >= 0 && _tableOffset < SysReaderInstance.GetLength() && _maxTableEntries >= 0)
                        {
                            ReadBlockAllocationTable(_tableOffset, _maxTableEntries, out _blockAllocationTable);
                        }
                    }
                }

                // Runs for fixed images too. Partition discovery fills both _partitionTable and
                // _fileSystemReaders.
                ReadPartitions(SysReaderInstance, out _partitionTable);
            }
        }
        /// <summary>
        /// Created by Open and used for every raw read; Dispose disposes it.
        /// </summary>
        public SysReader SysReaderInstance
        {
            get;
            private set;
        }

        public PrinoVex.VHDStorage.Core.VHDTypeEnum CurrentVHDType
        {
            get
            {
                return _vhdType;
            }
        }

        public long CurrentReadBytes
        {
            get
            {
                return _currentReadBytes;
            }
        }

        public long TableOffset
        {
            get { return _tableOffset; }
        }

        public uint MaxTableEntries
        {
            get { return _maxTableEntries; }
        }

        public uint BlockSize
        {
            get { return _blockSize; }
        }

        public uint[] BlockAllocationTable
        {
            get { return _blockAllocationTable; }
        }

        /// <summary>
        /// Null when the image had no valid footer.
        /// </summary>
        public HardDiskFooterStructure? Footer
        {
            get
            {
                return _vhdFooter;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the ID is empty, no readers exist or the key is
        /// unknown. Search and ChangeINameWithRName rely on that.
        /// </summary>
        private TORTEZA.FileSystemReader.IFileSystemReader GetFileSystemReaderFrom(string readerId)
        {
            TORTEZA.FileSystemReader.IFileSystemReader fileSystemReader = null;
            if (!string.IsNullOrEmpty(readerId))
                if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
                    if (_fileSystemReaders.ContainsKey(readerId))
                        fileSystemReader = _fileSystemReaders[readerId];

            return fileSystemReader;
        }

        /// <summary>
        /// Wrapper that also stores the reader dictionary built by ReadPartitionTable into
        /// _fileSystemReaders.
        /// </summary>
        private bool ReadPartitions(SysReader sysReaderInstance, out PartitionInfo[] partitionTable)
        {
            bool returnValue = false;
            partitionTable = null;
            returnValue = ReadPartitionTable(sysReaderInstance, out partitionTable, out _fileSystemReaders);

            return returnValue;
        }

        /// <summary>
        /// Reads maxTableEntries 4-byte big-endian entries at tableOffset and converts them to host
        /// order; for example, 1024 entries need 4096 bytes. Returns false without a table when the
        /// count is 0, when the table would run past the end of the file, or when it would exceed
        /// int.MaxValue bytes.
        /// </summary>
        private bool ReadBlockAllocationTable(long tableOffset, uint maxTableEntries, out uint[] blockAllocationTable)
        {
            bool returnValue = false;
            blockAllocationTable = null;
            if (maxTableEntries != 0)
            {
                // The size is computed in long so that a count near uint.MaxValue cannot overflow
                // before the range check.
                long tableLength = (long)maxTableEntries * 4;
                if (tableOffset < 0 || tableLength > int.MaxValue ||
                    tableLength > SysReaderInstance.GetLength() - tableOffset)
                    return returnValue;

                int length = (int)tableLength;
                byte[] bytes = new byte[length];
                returnValue = SysReaderInstance.Read(out bytes, tableOffset, length);

                blockAllocationTable = new uint[maxTableEntries];
                if (returnValue == true && bytes != null && bytes.Length >= length)
                {
                    byte[] dataBuffer = new byte[4];
                    int index = 0;
                    int batIndex = 0;
                    while (index < maxTableEntries)
                    {
                        // Each entry is reversed before BitConverter because VHD fields are
                        // big-endian while BitConverter uses the machine's byte order, which is
                        // little-endian on the usual platforms.
                        System.Array.Copy(bytes, batIndex, dataBuffer, 0, 4);
                        System.Array.Reverse(dataBuffer);
                        blockAllocationTable[index] = System.BitConverter.ToUInt32(dataBuffer, 0);

                        batIndex += 4;
                        index++;
                    }
                }

            }
            return returnValue;
        }

        /// <summary>
        /// Block index of a sector; for example, sector 5000 with 4096 sectors per block is in
        /// block 1.
        /// </summary>
        private long GetBlockNumber(long rawSectorNumber, long sectorsPerBlock)
        {
            return rawSectorNumber / sectorsPerBlock;
        }

        /// <summary>
        /// Sector within its block; for the same example, 5000 % 4096 = 904.
        /// </summary>
        private long GetSectorInBlock(long rawSectorNumber, long sectorsPerBlock)
        {
            return rawSectorNumber % sectorsPerBlock;
        }

        /// <summary>
        /// Parses the dynamic header at byte 512. After checking the cookie it reads three
        /// big-endian fields: the table offset at byte 16, the maximum table entries at byte 28 and
        /// the block size at byte 32. The outputs keep -1, 0 and 0 when the read fails, the block
        /// is short or the cookie does not match.
        /// </summary>
        private bool ReadHeader(out long tableOffset, out uint maxTableEntries, out uint blockSize)
        {
            tableOffset = -1;
            maxTableEntries = 0;
            blockSize = 0;
            const long headerOffset = 512;
            bool returnValue = false;
            byte[] dataBuffer = null;
            returnValue = SysReaderInstance.Read(out dataBuffer, headerOffset, DynamicHeaderSize);
            if (returnValue == true && dataBuffer != null)
            {
                if (dataBuffer.Length == DynamicHeaderSize)
                {
                    if (IsValidHeader(dataBuffer) == false)
                        return returnValue;

                    byte[] tableOffsetBuffer = null;

                    int index = 0;
                    // Skips bytes 0–7.
                    index += 8;

                    // Skips bytes 8–15, leaving index at the table offset.
                    index += 8;

                    tableOffsetBuffer = new byte[8];
                    System.Array.Copy(dataBuffer, index, tableOffsetBuffer, 0, 8);
                    System.Array.Reverse(tableOffsetBuffer);
                    tableOffset = System.BitConverter.ToInt64(tableOffsetBuffer, 0);
                    index += 8;

                    // Skips bytes 24–27, leaving index at the entry count.
                    index += 4;

                    byte[] maxTableEntriesBuffer = new byte[4];
                    System.Array.Copy(dataBuffer, index, maxTableEntriesBuffer, 0, 4);
                    System.Array.Reverse(maxTableEntriesBuffer);
                    maxTableEntries = System.BitConverter.ToUInt32(maxTableEntriesBuffer, 0);
                    index += 4;

                    byte[] blockSizeBuffer = new byte[4];
                    System.Array.Copy(dataBuffer, index, blockSizeBuffer, 0, 4);
                    System.Array.Reverse(blockSizeBuffer);
                    blockSize = System.BitConverter.ToUInt32(blockSizeBuffer, 0);
                    index += 4;

                    returnValue = true;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Compares the first eight bytes with the fixed footer cookie. A null buffer or one
        /// shorter than 8 bytes counts as invalid.
        /// </summary>
        private bool IsValidFooter(byte[] dataBuffer)
        {
            bool returnValue = false;
            if (dataBuffer != null && dataBuffer.Length >= 8)
            {
                if (dataBuffer[0x0] == 0x63 && dataBuffer[0x1] == 0x6f && dataBuffer[0x2] == 0x6e &&
                    dataBuffer[0x3] == 0x65 && dataBuffer[0x4] == 0x63 && dataBuffer[0x5] == 0x74 &&
                    dataBuffer[0x6] == 0x69 && dataBuffer[0x7] == 0x78)
                    returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Same test as IsValidFooter, against the dynamic header's cookie.
        /// </summary>
        private bool IsValidHeader(byte[] dataBuffer)
        {
            bool returnValue = false;
            if (dataBuffer != null && dataBuffer.Length >= 8)
            {
                if (dataBuffer[0x0] == 0x63 && dataBuffer[0x1] == 0x78 && dataBuffer[0x2] == 0x73 &&
                    dataBuffer[0x3] == 0x70 && dataBuffer[0x4] == 0x61 && dataBuffer[0x5] == 0x72 &&
                    dataBuffer[0x6] == 0x73 && dataBuffer[0x7] == 0x65)
                    returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Reads the last 512 bytes of the file as the footer, checks the cookie and unpacks fields
        /// at fixed offsets: data offset at 16, original and current size at 40 and 48, disk type
        /// at 60, unique ID at 68 and saved state at 84. Returns false, with a null footer and type
        /// None, when the read fails, the block is short or the cookie is wrong.
        /// </summary>
        private bool ReadVHDFooter(out HardDiskFooterStructure? vhdfooter, out VHDTypeEnum vhdType)
        {
            bool returnValue = false;
            byte[] dataBuffer = null;
            byte[] valueBuffer = null;
            vhdfooter = null;
            vhdType = VHDTypeEnum.None;
            returnValue = SysReaderInstance.Read(out dataBuffer, SysReaderInstance.GetLength() - HardDiskFooterStructureSize,
                                                 HardDiskFooterStructureSize);

            if (returnValue == true && dataBuffer != null)
            {
                if (dataBuffer.Length == HardDiskFooterStructureSize)
                {
                    if (IsValidFooter(dataBuffer) == false)
                        return returnValue;

                    int currentIndex = 0;
                    HardDiskFooterStructure hardDiskFooter = new HardDiskFooterStructure();

                    hardDiskFooter.Cookie = System.BitConverter.ToUInt64(dataBuffer, currentIndex);
                    currentIndex += 8;

                    hardDiskFooter.Features = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                    currentIndex += 4;

                    hardDiskFooter.FileFormatVersion = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                    currentIndex += 4;

                    valueBuffer = new byte[8];
                    System.Array.Copy(dataBuffer, currentIndex, valueBuffer, 0, 8);
                    System.Array.Reverse(valueBuffer);
                    // This DataOffset is later added to every dynamic block address in
                    // GetDataBufferFromDiskOffset.
                    hardDiskFooter.DataOffset = System.BitConverter.ToInt64(valueBuffer, 0);
                    currentIndex += 8;

                    hardDiskFooter.TimeStamp = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                    currentIndex += 4;

                    hardDiskFooter.CreatorApplication = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                    currentIndex += 4;

                    hardDiskFooter.CreatorVersion = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                    currentIndex += 4;

                    hardDiskFooter.CreatorHostOS = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                    currentIndex += 4;

                    System.Array.Copy(dataBuffer, currentIndex, valueBuffer, 0, 8);
                    System.Array.Reverse(valueBuffer);
                    hardDiskFooter.OriginalSize = System.BitConverter.ToUInt64(valueBuffer, 0);
                    currentIndex += 8;

                    System.Array.Copy(dataBuffer, currentIndex, valueBuffer, 0, 8);
                    System.Array.Reverse(valueBuffer);
                    hardDiskFooter.CurrentSize = System.BitConverter.ToUInt64(valueBuffer, 0);
                    currentIndex += 8;

                    hardDiskFooter.DiskGeometry = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                    currentIndex += 4;

                    valueBuffer = new byte[4];
                    System.Array.Copy(dataBuffer, currentIndex, valueBuffer, 0, 4);
                    System.Array.Reverse(valueBuffer);
                    hardDiskFooter.DiskType = System.BitConverter.ToUInt32(valueBuffer, 0);
                    currentIndex += 4;
                    // The disk-type number is cast straight to VHDTypeEnum. That enum's values
                    // must therefore equal the footer's type codes, or the Fixed and Dynamic
                    // branches elsewhere will not match.
                    vhdType = (VHDTypeEnum)hardDiskFooter.DiskType;

                    hardDiskFooter.Checksum = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                    currentIndex += 4;

                    hardDiskFooter.UniqueId = new byte[16];
                    System.Array.Copy(dataBuffer, currentIndex, hardDiskFooter.UniqueId, 0, 16);
                    // The 16 unique-ID bytes are stored in reversed order, and anything that
                    // compares IDs must use the same order.
                    System.Array.Reverse(hardDiskFooter.UniqueId);
                    currentIndex += 16;

                    hardDiskFooter.SavedState = dataBuffer[currentIndex];
                    currentIndex += 1;

                    vhdfooter = hardDiskFooter;
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Creates the directory and returns true only when it did not already exist. An existing
        /// directory or an empty path returns false, so false does not mean the directory is
        /// unavailable.
        /// </summary>
        private bool CreateTemporaryStoragePath(string temporaryStoragePath)
        {
            bool returnValue = false;

            if (!string.IsNullOrEmpty(temporaryStoragePath))
            {
                if (!Directory.Exists(temporaryStoragePath))
                {
                    System.IO.DirectoryInfo directoryInfo = System.IO.Directory.CreateDirectory(temporaryStoragePath);
                    if (directoryInfo != null)
                        if (directoryInfo.Exists == true)
                            returnValue = true;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Uses _tempStoragePath when it is set. Otherwise it takes the folder of the executing
        /// assembly plus \Temp; for example, an assembly in folder D gives D\Temp. The path is cut
        /// at the last backslash, so a location with no backslash makes Remove throw.
        /// </summary>
        private string GetTemporaryStoragePath()
        {
            if (string.IsNullOrEmpty(_tempStoragePath))
            {
                string executablePath = Assembly.GetExecutingAssembly().Location;

                string temporarystoragePath = executablePath.Remove(executablePath.LastIndexOf("\\")) + "\\Temp";
                return temporarystoragePath;
            }
            else
            {
                return _tempStoragePath;
            }
        }

        /// <summary>
        /// Fails without creating a SysReader when FilePath is null or the file does not exist.
        /// Otherwise SysReaderInstance is set even if its Open returns false.
        /// </summary>
        private bool Open()
        {
            bool returnValue = false;
            if (FilePath == null || !File.Exists(FilePath))
                return returnValue;
            SysReaderInstance = new SysReader(FilePath);
            returnValue = SysReaderInstance.Open();
            return returnValue;
        }

        /// <summary>
        /// Reads the first 17408 disk bytes, parses the MBR and the GPT or extended chains it
        /// points to, adds volumes found by probing fixed sectors, removes extended containers, and
        /// builds a file-system reader per partition. If ReadPartitions returns false,
        /// partitionTable stays null even when probing found volumes.
        /// </summary>
        private bool ReadPartitionTable(SysReader sysReaderInstance, out PartitionInfo[] partitionTable, out Dictionary<string, TORTEZA.FileSystemReader.IFileSystemReader> fileSystemReaders)
        {
            bool returnValue = false;
            byte[] dataBuffer = null;
            partitionTable = null;
            fileSystemReaders = null;

            // Offset 0 is a disk offset, not a file offset, so for dynamic images this read goes
            // through the BAT.
            returnValue = GetDataBufferFromDiskOffset(0, out dataBuffer, GPTReadRequiredLength);

            if (dataBuffer != null && dataBuffer.Length == GPTReadRequiredLength)
            {
                List<PartitionInfo> partitionTableList = null;
                returnValue = ReadPartitions(0, ref dataBuffer, out partitionTableList, null, 0);


                // Runs after the primary parse, so _partitionOffsets already holds the listed
                // partitions and probing adds only volumes not yet seen.
                ReadDeletedPartitions(sysReaderInstance, ref partitionTableList);
                // Extended containers are removed only now, after ReadPartitions has used them to
                // reach their logical partitions.
                partitionTableList = RemoveAllExtendedPartitionsIfAny(partitionTableList);

                if (returnValue == true && partitionTableList != null && partitionTableList.Count > 0)
                {
                    partitionTable = partitionTableList.ToArray();
                    // A failure while building readers is logged. returnValue keeps its value from
                    // ReadPartitions, and fileSystemReaders keeps the readers registered before
                    // the failure.
                    try
                    {
                        returnValue = ReadPartialInformation(ref partitionTable, out fileSystemReaders);
                    }
                    catch(Exception ex)
                    {
                        Logger.Error(ex.StackTrace);
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Probes for volume boot sectors starting at sector 0x80 and at sector 0x800 (bytes 65536
        /// and 1048576 with 512-byte sectors). Each probe has its own try, so a failure at the
        /// first still lets the second run.
        /// </summary>
        private void ReadDeletedPartitions(SysReader sysReaderInstance, ref List<PartitionInfo> partitionTable)
        {

            List<long> offsetInSector = new List<long>(2);
            offsetInSector.Add(0x80);
            offsetInSector.Add(0x800);

            foreach(long offset in offsetInSector)
            {
                try
                {
                    CheckForDeletedPartitions(sysReaderInstance, offset, ref partitionTable);
                }
                catch(Exception ex)
                {
                    Logger.Error(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Walks a chain of volumes laid end to end. If the sector at the probe offset holds a
        /// recognised boot sector, the volume is recorded (labelled LPARTITION unless its offset is
        /// already known) and the method recurses at the sector just after it. The chain stops at a
        /// sector with no signature or at a volume whose size reads as 0.
        /// </summary>
        private void CheckForDeletedPartitions(SysReader sysReaderInstance, long nextProbablePartitionOffsetInSector, ref List<PartitionInfo> partitionTable)
        {
            long nextProbablePartitionOffsetInBytes;
            long locationExtended = 0;
            bool isFound = false;

            // Converts the sector number to bytes; for example, 0x800 × 512 = 1048576 with
            // 512-byte sectors.
            nextProbablePartitionOffsetInBytes = (nextProbablePartitionOffsetInSector) * SectorSizeConstants.Sector;

            PartitionInfo objPartitionInfo = new PartitionInfo();

            do
            {
                byte[] volumeRecord = null;

                // IsFileSystemRecord also accepts a sector that has only 0x55AA, so
                // ObtainFileSystemTypeFromSignature may find no file system and return 0.
                if(IsFileSystemRecord(nextProbablePartitionOffsetInBytes, sysReaderInstance, ref volumeRecord))
                {
                    objPartitionInfo.FileSystemType = (FileSystemType)ObtainFileSystemTypeFromSignature(volumeRecord);

                    // When the detected type equals EmptyPartition, the probe moves forward by a
                    // growing step: locationExtended is 1, 2, 3 MegaByte on successive misses, so
                    // from offset X the probes land at X+1, X+3 and X+6 MegaByte. continue jumps
                    // to the while test, which is still true because isFound is false.
                    if(objPartitionInfo.FileSystemType == (FileSystemType)FileSystemConstants.EmptyPartition)
                    {
                        locationExtended += PrinoVex.IO.IOUnits.MegaByte; //Add 1MB instead.. of incrementing by one sector
                        nextProbablePartitionOffsetInBytes += locationExtended;
                        continue;
                    }

                    // The probed sector becomes the partition's boot sector, and its size comes
                    // from that sector's fields through ObtainTotalSizeFromRecord.
                    objPartitionInfo.BootSector = volumeRecord;
                    objPartitionInfo.OffsetInSectors = nextProbablePartitionOffsetInBytes / SectorSizeConstants.Sector;
                    objPartitionInfo.Offset = nextProbablePartitionOffsetInBytes;
                    objPartitionInfo.TotalSpace = ObtainTotalSizeFromRecord(objPartitionInfo.BootSector, objPartitionInfo.FileSystemType);

                    // A size of 0, which includes every type ObtainTotalSizeFromRecord does not
                    // handle, ends the chain here.
                    if (objPartitionInfo.TotalSpace == 0)
                        return;

                    //Check if Partition Offset is not already found
                    if (!_partitionOffsets.Contains(objPartitionInfo.Offset))
                    {
                        // LPARTITION marks probed volumes; Scan skips them unless
                        // isDeletedPartitionScan is set.
                        objPartitionInfo.PartitionLabelWMI = FileSystemConstants.LPARTITION;
                        _partitionOffsets.Add(objPartitionInfo.Offset);
                        if (partitionTable == null)
                            partitionTable = new List<PartitionInfo>();

                        partitionTable.Add(objPartitionInfo);
                    }

                    // The next probe starts right after this volume. For example, a volume at
                    // sector 2048 with TotalSpace of 409600 × Sector bytes leads to sector 411648.
                    // The chain also moves past volumes whose offset was already known.
                    nextProbablePartitionOffsetInSector = objPartitionInfo.OffsetInSectors + objPartitionInfo.TotalSpace / SectorSizeConstants.Sector;
                    isFound = true;
                    break;
                }
                else
                    break;
            } while (!isFound);
            
            if(isFound)
                CheckForDeletedPartitions(sysReaderInstance, nextProbablePartitionOffsetInSector, ref partitionTable);

        }

        /// <summary>
        /// Reads the sector count from the boot sector and returns it in bytes. NTFS uses the
        /// 64-bit count at 0x28 plus one for the boot sector; FAT32 and FAT16 use the 32-bit count
        /// at 0x20. For example, an NTFS count of 409599 gives 409600 × Sector bytes. Other types
        /// and a null buffer give 0.
        /// </summary>
        private long ObtainTotalSizeFromRecord(byte[] p_byteDataBuffer, FileSystemType p_objSystemType)
        {
            long totalSize = 0;
            int offset = 0;

            if (p_byteDataBuffer != null)
            {
                #region NTFS
                if (p_objSystemType == (FileSystemType)FileSystemConstants.NTFS)
                {
                    offset = 0x28;//40 decimal                
                    totalSize = BitConverter.ToInt64(p_byteDataBuffer, offset);
                    totalSize += 1; //Boot sector
                }

                #endregion
                #region Fat 32
                else if (p_objSystemType == (FileSystemType)FileSystemConstants.FAT_32)
                {
                    offset = 0x20;
                    totalSize = BitConverter.ToInt32(p_byteDataBuffer, offset);
                }
                #endregion
                #region FAT16
                else if (p_objSystemType == (FileSystemType)FileSystemConstants.FAT_16_WITHOUT_CHS)
                {
                    offset = 0x20;
                    totalSize = BitConverter.ToInt32(p_byteDataBuffer, offset);
                }
                #endregion 

                totalSize *= FileSystemConstants.Sector;
            }

            return totalSize;
        }

        /// <summary>
        /// Maps the boot sector's patterns to a FileSystemConstants code, testing NTFS and exFAT
        /// first, then FAT16, then FAT32. exFAT is reported with the NTFS code, and 0 means no
        /// pattern matched.
        /// </summary>
        private int ObtainFileSystemTypeFromSignature(byte[] p_byteDataBuffer)
        {
            int fileSystemValue = 0;

            if (IsNTFS(p_byteDataBuffer) || IsexFAT(p_byteDataBuffer))
                fileSystemValue = FileSystemConstants.NTFS;
            else if (IsFAT16SignatureFound(p_byteDataBuffer))
                fileSystemValue = FileSystemConstants.FAT_16_WITHOUT_CHS;
            else if (IsFAT32SignatureFound(p_byteDataBuffer))
                fileSystemValue = FileSystemConstants.FAT_32;

            return fileSystemValue;
        }

        /// <summary>
        /// Reads one sector at startOffset and accepts it if it carries any of the FAT16, FAT32,
        /// exFAT or NTFS patterns, or just the 0x55AA boot signature; on success VolumeRecord
        /// receives the sector. The read's own result is overwritten by the pattern test. When the
        /// read leaves buffer null, the first pattern test throws NullReferenceException, which
        /// ReadDeletedPartitions catches.
        /// </summary>
        private bool IsFileSystemRecord(long startOffset, SysReader sysReaderInstance, ref byte[] VolumeRecord)
        {
            bool isFileSystem = false;
            if (startOffset >= 0 && sysReaderInstance != null && sysReaderInstance.Name != string.Empty)
            {
                byte[] buffer = new byte[SectorSizeConstants.Sector];
                isFileSystem = GetDataBufferFromDiskOffset(startOffset, out buffer, SectorSizeConstants.Sector);

                if ((IsFAT16SignatureFound(buffer)) ||      //Check for FAT 16 System
                     (IsFAT32SignatureFound(buffer)) ||     //Check for FAT 32 System            
                     (IsexFATSignatureFound(buffer)) ||
                         (IsNTFSSignatureFound(buffer)) ||
                         (buffer[SectorSizeConstants.BootSignature1] == 0x55 &&
                         buffer[SectorSizeConstants.BootSignature2] == 0xAA))
                {
                    VolumeRecord = buffer;
                    isFileSystem = true;
                }
                else
                    isFileSystem = false;
            }

            return isFileSystem;
        }

        /// <summary>
        /// Matches the five bytes at offsets 3–7 against the exFAT pattern. Callers must pass at
        /// least 8 bytes; a shorter or null buffer throws.
        /// </summary>
        internal bool IsexFATSignatureFound(byte[] dataBuffer)
        {
            bool isSignatureFound = false;

            if (dataBuffer[0x3] == 0x45 && dataBuffer[0x4] == 0x58 &&
                dataBuffer[0x5] == 0x46 && dataBuffer[0x6] == 0x41 &&
                dataBuffer[0x7] == 0x54)
                isSignatureFound = true;

            return isSignatureFound;
        }

        /// <summary>
        /// Same four-byte test at offsets 3–6 as IsNTFSSignatureFound.
        /// </summary>
        private bool IsNTFS(byte[] dataBuffer)
        {
            if (dataBuffer[0x3] == 0x4e && dataBuffer[0x4] == 0x54 &&
                dataBuffer[0x5] == 0x46 && dataBuffer[0x6] == 0x53)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns a new list without Extended and Extended_13H entries. A null input gives null,
        /// and so does an empty input, because the result list is created only when there is at
        /// least one entry.
        /// </summary>
        private List<PartitionInfo> RemoveAllExtendedPartitionsIfAny(List<PartitionInfo> partitionTable)
        {
            List<PartitionInfo> extendedRemovedTable = null;

            if (partitionTable == null)
                return null;

            if(partitionTable.Count > 0)
                 extendedRemovedTable = new List<PartitionInfo>();

            for (int index = 0; index < partitionTable.Count; index++)
            {
                if (IsPartitionTypeExtended(partitionTable[index].FileSystemType))
                    continue;
                extendedRemovedTable.Add(partitionTable[index]);
            }

            return extendedRemovedTable;
        }

        /// <summary>
        /// Parses the primary entries of the MBR in dataBuffer. index starts at 450 (0x1C2), the
        /// type byte of the first 16-byte entry, so the start LBA is read at 454 and the sector
        /// count at 458; the later entries follow at 466, 482 and 498. The loop stops at the first
        /// entry whose type byte is 0, at a duplicate offset, or at the end of the first sector. A
        /// protective 0xEE entry hands over to GetGPTEntries; otherwise ReadExtendedPartitions
        /// follows the extended entries.
        /// </summary>
        private bool ReadPartitions(int index, ref byte[] dataBuffer,
                                        out List<PartitionInfo> partitionTable,
                                        PartitionInfo partitionInfo, long nextPartitionDiskOffsetFromExtended)
        {
            if(_partitionOffsets == null)
                _partitionOffsets = new HashSet<long>();

            bool returnValue = true;
            index += 450;
            partitionTable = null;

            if (IsBootSignatureFound(ref dataBuffer))
            {
                while (index < dataBuffer.Length && dataBuffer[index] != 0 && index < SectorSizeConstants.Sector)
                {
                    if (dataBuffer[index] != 0)
                    {
                        long startOffset = 0;
                        long startOffsetSectors = 0;
                        long totalSectorsInPartition = 0;
                        int currentIndex = index;
                        PartitionInfo partition = new PartitionInfo();

                        partition.FileSystemType = (FileSystemType)dataBuffer[currentIndex];
                        currentIndex += 4;

                        startOffsetSectors = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                        currentIndex += 4;

                        // For the primary table partitionInfo is null, so offsets are absolute. A
                        // non-null partitionInfo makes them relative to that partition.
                        startOffsetSectors += partitionInfo == null ? 0 : partitionInfo.OffsetInSectors;
                        // For example, start LBA 2048 gives byte offset 2048 × Sector, which is
                        // 1048576 with 512-byte sectors.
                        startOffset = startOffsetSectors * SectorSizeConstants.Sector;

                        totalSectorsInPartition = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                        partition.TotalSpace = totalSectorsInPartition * SectorSizeConstants.Sector;
                        currentIndex += 4;

                        if (partitionTable == null)
                            partitionTable = new List<PartitionInfo>();

                        // IsValidPartitionOffset also stores the sector it read as the partition's
                        // BootSector. An entry whose target sector lacks 0x55AA is retyped
                        // EmptyPartition and its Offset is not set. The type test below reads the
                        // raw byte in dataBuffer, not partition.FileSystemType.
                        if (IsValidPartitionOffset(startOffset, partition))
                        {
                            partition.Offset = startOffset;
                            partition.OffsetInSectors = startOffsetSectors;
                        }
                        else
                        {
                            partition.FileSystemType = (FileSystemType)FileSystemConstants.EmptyPartition;
                        }

                        // Only an Extended entry from the primary table sets the base that later
                        // Extended_13H logical entries use.
                        if (partition.FileSystemType == (FileSystemType)FileSystemConstants.Extended)
                        {
                            Extended13HBlock_OffsetInSector = partition.OffsetInSectors;
                        }

                        // 0xEE marks a protective MBR. The GPT entries replace this table, and the
                        // method returns at once without following extended partitions.
                        if (dataBuffer[index] == 0xee)
                        {
                            if (ConfigurationSettings.IsGPTSupported)
                            {
                                partitionTable = GetGPTEntries(dataBuffer);
                                return (partitionTable == null || partitionTable.Count <= 0) ? false : true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else if (((dataBuffer[index] == FileSystemConstants.FAT_16 && ConfigurationSettings.IsFAT16Supported) ||
                            (dataBuffer[index] == FileSystemConstants.FAT_16_WITHOUT_CHS) ||
                            (dataBuffer[index] == FileSystemConstants.NTFS) ||
                            (dataBuffer[index] == FileSystemConstants.Extended) ||
                            (dataBuffer[index] == FileSystemConstants.Extended_13H) ||
                            (dataBuffer[index] == FileSystemConstants.FAT_32) ||
                            (dataBuffer[index] == FileSystemConstants.FAT_32X) ||
                            (dataBuffer[index] == FileSystemConstants.FAT_16X)))
                        {
                            // A repeated offset ends the scan of the whole table, not just this
                            // entry.
                            if (_partitionOffsets.Contains(partition.Offset))
                            {
                                break;
                            }
                            _partitionOffsets.Add(partition.Offset);
                            partitionTable.Add(partition);
                        }
                        else
                        {
                            Logger.Error("Unsupported File System Type ID : " + dataBuffer[index]);
                        }
                        returnValue = true;
                        nextPartitionDiskOffsetFromExtended = partition.OffsetInSectors + totalSectorsInPartition;
                    }

                    // Moves to the next 16-byte entry.
                    index += 16;
                }

            }

            // Runs even when the boot signature is missing, and with a null or empty table it
            // returns true at once; its result replaces returnValue. dataBuffer is passed by ref,
            // so it may come back holding an extended boot record instead of the MBR.
            returnValue = ReadExtendedPartitions(ref dataBuffer, ref partitionTable);

            return returnValue;
        }

        /// <summary>
        /// For each extended entry in partitionTable not yet visited, reads its first sector and,
        /// if that sector has the 0x55AA signature, parses it with ReadPartitionsFromExtended,
        /// which recurses back here for nested extended entries. The logical partitions collected
        /// are appended after the loop, in reverse order. buffer is overwritten by ref with each
        /// boot record read.
        /// </summary>
        private bool ReadExtendedPartitions(ref byte[] buffer, ref List<PartitionInfo> partitionTable)
        {
            if (_partitionExtendedOffsets == null)
                _partitionExtendedOffsets = new HashSet<long>();

            bool returnValue = true;
            if (partitionTable == null || partitionTable.Count == 0)
                return returnValue;

            List<PartitionInfo> tempPartitionTable = null;
            for (int index = 0; index < partitionTable.Count; index++)
            {
                if (IsPartitionTypeExtended(partitionTable[index].FileSystemType))
                {
                    // Offsets are recorded before reading, so a chain that points back to an
                    // earlier boot record stops here.
                    if (_partitionExtendedOffsets.Contains(partitionTable[index].Offset))
                        continue;
                    _partitionExtendedOffsets.Add(partitionTable[index].Offset);

                    buffer = null;
                    returnValue = GetDataBufferFromDiskOffset(partitionTable[index].Offset, out buffer, SectorSizeConstants.Sector);
                    if (returnValue == true && IsBootSignatureFound(ref buffer))
                    {
                        // The end of the extended partition (Offset + TotalSpace, in bytes) is
                        // passed as a fallback start for entries whose own offset has no boot
                        // signature.
                        returnValue = ReadPartitionsFromExtended(0, ref buffer, out tempPartitionTable, partitionTable[index], partitionTable[index].Offset + partitionTable[index].TotalSpace);
                    }
                }
            }

            if (tempPartitionTable != null && tempPartitionTable.Count > 0)
            {
                // Taking entries from the end reverses the list: parsed order A, B, C is appended
                // as C, B, A.
                while (tempPartitionTable.Count > 0)
                {
                    PartitionInfo tempPartitionInfo = tempPartitionTable[tempPartitionTable.Count - 1];
                    partitionTable.Add(tempPartitionInfo);
                    tempPartitionTable.RemoveAt(tempPartitionTable.Count - 1);
                }

            }
            return returnValue;
        }

        /// <summary>
        /// Parses an extended boot record like the primary table, with two differences.
        /// Extended_13H entries are placed relative to Extended13HBlock_OffsetInSector and all
        /// others relative to the boot record in partitionInfo. An entry whose computed start has
        /// no boot signature is retried at fallback offsets. The accepted type list here lacks
        /// FAT_16_WITHOUT_CHS, and types not in it are skipped without logging.
        /// </summary>
        private bool ReadPartitionsFromExtended(int index, ref byte[] dataBuffer,
                                        out List<PartitionInfo> partitionTable, PartitionInfo partitionInfo,
                                        long nextPartitionDiskOffsetFromExtended)
        {
            if(_partitionOffsets == null)
                _partitionOffsets = new HashSet<long>();

            bool returnValue = true;
            index += 450;
            partitionTable = null;

            long nextPartitionStartOffset = 0;
            if (IsBootSignatureFound(ref dataBuffer))
            {
                while (index < dataBuffer.Length && dataBuffer[index] != 0 && index < SectorSizeConstants.Sector)
                {
                    if (dataBuffer[index] != 0)
                    {
                        long startOffset = 0;
                        long startOffsetSectors = 0;
                        long totalSectorsInPartition = 0;
                        int currentIndex = index;

                        PartitionInfo partition = new PartitionInfo();
                        partition.FileSystemType = (FileSystemType)dataBuffer[currentIndex];
                        currentIndex += 4;

                        startOffsetSectors = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                        currentIndex += 4;

                        // For example, with the extended partition at sector 2048, a logical entry
                        // with relative sector 63 in a boot record at sector 4096 lands at 4159.
                        // An Extended_13H entry with relative sector 10000 lands at 12048.
                        if (partition.FileSystemType == (FileSystemType)FileSystemConstants.Extended_13H)
                            startOffsetSectors += Extended13HBlock_OffsetInSector;
                        else
                            startOffsetSectors += partitionInfo == null ? 0 : partitionInfo.OffsetInSectors;
                        startOffset = startOffsetSectors * SectorSizeConstants.Sector;

                        totalSectorsInPartition = System.BitConverter.ToUInt32(dataBuffer, currentIndex);
                        partition.TotalSpace = totalSectorsInPartition * SectorSizeConstants.Sector;
                        currentIndex += 4;

                        if (partitionTable == null)
                            partitionTable = new List<PartitionInfo>();

                        if (IsValidPartitionOffset(startOffset, partition))
                        {
                            partition.Offset = startOffset;
                            partition.OffsetInSectors = startOffsetSectors;
                        }
                        else
                        {
                            // Fallbacks are tried in order: first
                            // nextPartitionDiskOffsetFromExtended, which callers pass as a byte
                            // offset, then the end of the previous entry in this record. If
                            // neither has a boot signature, Offset is left unassigned here.
                            if (nextPartitionDiskOffsetFromExtended > 0)
                            {
                                startOffset = nextPartitionDiskOffsetFromExtended;

                                if (IsValidPartitionOffset(startOffset, partition))
                                {
                                    partition.Offset = nextPartitionDiskOffsetFromExtended;
                                    // Converts the byte offset back to sectors; for example,
                                    // 1048576 / 512 = 2048 with 512-byte sectors.
                                    partition.OffsetInSectors = nextPartitionDiskOffsetFromExtended / SectorSizeConstants.Sector;
                                }
                                else
                                {
                                    startOffset = nextPartitionStartOffset;
                                    if (nextPartitionStartOffset > 0 && IsValidPartitionOffset(startOffset, partition))
                                    {
                                        partition.Offset = startOffset;
                                        partition.OffsetInSectors = startOffset / SectorSizeConstants.Sector;
                                    }
                                }
                            }
                        }

                        if ((dataBuffer[index] == FileSystemConstants.FAT_16 && ConfigurationSettings.IsFAT16Supported) ||
                            dataBuffer[index] == FileSystemConstants.NTFS ||
                            dataBuffer[index] == FileSystemConstants.Extended ||
                            dataBuffer[index] == FileSystemConstants.FAT_16X ||
                            dataBuffer[index] == FileSystemConstants.Extended_13H ||
                            dataBuffer[index] == FileSystemConstants.FAT_32 ||
                            dataBuffer[index] == FileSystemConstants.FAT_32X)
                        {
                            if (_partitionOffsets.Contains(partition.Offset))
                            {
                                break;
                            }

                            _partitionOffsets.Add(partition.Offset);
                            partitionTable.Add(partition);
                        }


                        returnValue = true;
                        // Byte offset just past this entry, used as the last fallback for the next
                        // entry in the record.
                        nextPartitionStartOffset = partition.Offset + partition.TotalSpace;
                    }

                    index += 16;
                }
            }

            // Follows any extended entries found in this record. The recursion ends once
            // _partitionExtendedOffsets has seen them all.
            returnValue = ReadExtendedPartitions(ref dataBuffer, ref partitionTable);
            return returnValue;
        }

        /// <summary>
        /// Reads GPT entries from the buffer that starts at disk byte 0: the header must be at
        /// 0x200, and entries start at 0x400, 128 bytes each, up to 128 of them. Each entry's first
        /// LBA is at entry+0x20 and its last LBA at entry+0x28, and the size is (last + 1) × Sector
        /// − Offset. Entries whose boot sector is not NTFS, FAT32, exFAT_NTFS or (when enabled)
        /// FAT16 are dropped, and the offsets kept go into _partitionOffsets.
        /// </summary>
        private List<PartitionInfo> GetGPTEntries(byte[] dataBuffer)
        {
            List<PartitionInfo> gptPartitionTable = null;

            if (dataBuffer != null && dataBuffer.Length >= GPTReadRequiredLength)
            {
                if (IsGPTHeaderFound(dataBuffer))
                {
                    int startIndex = 0x400;
                    int maximumGPTPartitions = 128;
                    int index = 0;
                    // Reading stops at the first entry whose 16-byte type GUID is all zero, so
                    // entries after an unused slot are never read.
                    while (startIndex < dataBuffer.Length && index < maximumGPTPartitions)
                    {
                        if(IsValidGPTPartition(dataBuffer, startIndex) == false)
                        { 
                            break;
                        }
                        startIndex += 0x20;
                        PartitionInfo partitionInfo = new PartitionInfo();
                        partitionInfo.OffsetInSectors = BitConverter.ToInt64(dataBuffer, startIndex);
                        startIndex += 8;
                        partitionInfo.Offset = partitionInfo.OffsetInSectors * SectorSizeConstants.Sector;

                        partitionInfo.PartitionID = new PartitionId();
                        partitionInfo.PartitionID.PartitionIdOrOffset = partitionInfo.Offset;
                        // For example, first LBA 2048 and last LBA 206847 with 512-byte sectors
                        // give (206847 + 1) × 512 − 1048576 = 104857600 bytes.
                        partitionInfo.TotalSpace = ((BitConverter.ToInt64(dataBuffer, startIndex) + 1) * SectorSizeConstants.Sector) - partitionInfo.Offset;
                        startIndex += 8;
                        // Skips the 8-byte attribute field, so startIndex points at the 72-byte
                        // UTF-16 name.
                        startIndex += 8;

                        byte[] unicodeValueBuffer = new byte[72];
                        Array.Copy(dataBuffer, startIndex, unicodeValueBuffer, 0, 72);
                        partitionInfo.PartitionLabel = Encoding.Unicode.GetString(unicodeValueBuffer);
                        // NUL padding is removed from the name. ReadPartialInformation later
                        // overwrites PartitionLabel with the image file name.
                        partitionInfo.PartitionLabel = partitionInfo.PartitionLabel.Replace("\0", string.Empty);

                        if (gptPartitionTable == null)
                            gptPartitionTable = new List<PartitionInfo>();

                        gptPartitionTable.Add(partitionInfo);
                        startIndex += 72;
                        index++;
                    }
                }
            }

            if (gptPartitionTable != null && gptPartitionTable.Count > 0)
            {
                List<PartitionInfo> removeInvalidTypesGpt = new List<PartitionInfo>();
                for (int index = 0; index < gptPartitionTable.Count; index++)
                {
                    PartitionInfo currentGPTEntry = gptPartitionTable[index];
                    // ReadBootSector sets FileSystemType from the sector's patterns. When no
                    // pattern matches, it leaves FileSystemType unchanged.
                    ReadBootSector(ref currentGPTEntry);
                    if (currentGPTEntry.FileSystemType == (FileSystemType)FileSystemConstants.NTFS ||
                        currentGPTEntry.FileSystemType == (FileSystemType)FileSystemConstants.FAT_32 ||
                        (currentGPTEntry.FileSystemType == (FileSystemType)FileSystemConstants.FAT_16 && ConfigurationSettings.IsFAT16Supported) ||
                        currentGPTEntry.FileSystemType == (FileSystemType)FileSystemConstants.exFAT_NTFS)
                    {
                        removeInvalidTypesGpt.Add(currentGPTEntry);
                        // _partitionOffsets is used here without a null check; ReadPartitions
                        // creates it before calling this method.
                        _partitionOffsets.Add(currentGPTEntry.Offset);
                    }
                }

                gptPartitionTable = removeInvalidTypesGpt;
            }

            return gptPartitionTable;
        }

        /// <summary>
        /// Reads one sector at startOffset and reports whether it ends with 0x55AA. As a side
        /// effect it stores that sector, or null after a failed read, in
        /// currentPartitionInfo.BootSector even when the check fails. A negative offset returns
        /// false without reading.
        /// </summary>
        private bool IsValidPartitionOffset(long startOffset, PartitionInfo currentPartitionInfo)
        {
            bool isValidBootSector = false;
            if (startOffset >= 0)
            {
                byte[] dataBuffer = null;
                isValidBootSector = GetDataBufferFromDiskOffset(startOffset, out dataBuffer, SectorSizeConstants.Sector);
                isValidBootSector = IsBootSignatureFound(ref dataBuffer);
                currentPartitionInfo.BootSector = dataBuffer;
            }
            return isValidBootSector;
        }
        /// <summary>
        /// Reads the partition's first sector and takes bytes per sector from offset 11 and sectors
        /// per cluster from offset 13; for example, 512 × 8 = 4096 bytes per cluster. BootSector
        /// and FileSystemType are set only when a file-system pattern is found. The return value
        /// reflects only whether the read succeeded.
        /// </summary>
        private bool ReadBootSector(ref PartitionInfo partitionInfo)
        {
            bool returnValue = false;
            long startOffset = partitionInfo.Offset;
            byte[] dataBuffer = null;
            returnValue = GetDataBufferFromDiskOffset(startOffset, out dataBuffer, SectorSizeConstants.Sector);
            if (returnValue == true && dataBuffer != null && dataBuffer.Length == SectorSizeConstants.Sector)
            {
                partitionInfo.BytesPerSectors = System.BitConverter.ToUInt16(dataBuffer, 11);
                partitionInfo.SectorsPerCluster = dataBuffer[13];
                partitionInfo.BytesPerCluster = partitionInfo.BytesPerSectors * partitionInfo.SectorsPerCluster;

                FileSystemType? systemType = GetFileSystemType(dataBuffer);
                if (systemType != null)
                {
                    partitionInfo.BootSector = dataBuffer;
                    partitionInfo.FileSystemType = systemType.Value;
                }

            }
            return returnValue;
        }

        /// <summary>
        /// Tests NTFS, then FAT32, then FAT16, then exFAT, and returns the first match, or null if
        /// none matches.
        /// </summary>
        private FileSystemType? GetFileSystemType(byte[] dataBuffer)
        {
            FileSystemType? fileSystemType = null;
            if (IsNTFSSignatureFound(dataBuffer) == true)
            {
                fileSystemType = FileSystemType.FileSystemNTFS;
            }
            else if (IsFAT32SignatureFound(dataBuffer) == true)
            {
                fileSystemType = FileSystemType.FileSystemFAT32;
            }
            else if (IsFAT16SignatureFound(dataBuffer) == true)
            {
                fileSystemType = FileSystemType.FileSystemFAT16;
            }
            else if (IsexFATSignatureFound(dataBuffer) == true)
            {
                fileSystemType = FileSystemType.FileSystemexFAT;
            }

            return fileSystemType;
        }

        /// <summary>
        /// Tests the pattern NTFS boot sectors carry at offsets 3–6. The buffer must have at least
        /// 7 bytes.
        /// </summary>
        private bool IsNTFSSignatureFound(byte[] dataBuffer)
        {
            bool isSignatureFound = false;

            if (dataBuffer[0x3] == 0x4e && dataBuffer[0x4] == 0x54 &&
                dataBuffer[0x5] == 0x46 && dataBuffer[0x6] == 0x53)
                isSignatureFound = true;

            return isSignatureFound;

        }

        /// <summary>
        /// Tests the five-byte FAT32 type text at 0x52–0x56, so the buffer must reach index 0x56.
        /// </summary>
        private bool IsFAT32SignatureFound(byte[] dataBuffer)
        {
            bool isSignatureFound = false;

            if (dataBuffer[0x52] == 0x46 && dataBuffer[0x53] == 0x41 &&
                dataBuffer[0x54] == 0x54 && dataBuffer[0x55] == 0x33 &&
                dataBuffer[0x56] == 0x32)
                isSignatureFound = true;

            return isSignatureFound;

        }

        /// <summary>
        /// Tests the five-byte FAT16 type text at 0x36–0x3A.
        /// </summary>
        private bool IsFAT16SignatureFound(byte[] dataBuffer)
        {
            bool isSignatureFound = false;

            if (dataBuffer[0x36] == 0x46 && dataBuffer[0x37] == 0x41 &&
                dataBuffer[0x38] == 0x54 && dataBuffer[0x39] == 0x31 &&
                dataBuffer[0x3a] == 0x36)
                isSignatureFound = true;

            return isSignatureFound;

        }

        /// <summary>
        /// The same test as IsexFATSignatureFound. It is used where a boot sector listed under the
        /// NTFS type code turns out to be exFAT.
        /// </summary>
        private bool IsexFAT(byte[] dataBuffer)
        {
            if (dataBuffer[0x3] == 0x45 && dataBuffer[0x4] == 0x58 &&
                dataBuffer[0x5] == 0x46 && dataBuffer[0x6] == 0x41 &&
                dataBuffer[0x7] == 0x54)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Checks the 8-byte GPT header signature at 0x200, the start of the second 512-byte
        /// sector.
        /// </summary>
        private bool IsGPTHeaderFound(byte[] dataBuffer)
        {
            bool isGPTHeader = false;

            if (dataBuffer[0x200] == 0x45 &&    //E
                dataBuffer[0x201] == 0x46 &&    //F
                dataBuffer[0x202] == 0x49 &&    //I
                dataBuffer[0x203] == 0x20 &&    // (' ')
                dataBuffer[0x204] == 0x50 &&    //P
                dataBuffer[0x205] == 0x41 &&    //A
                dataBuffer[0x206] == 0x52 &&    //R
                dataBuffer[0x207] == 0x54)      //T
                isGPTHeader = true;
            return isGPTHeader;
        }

        /// <summary>
        /// An entry is unused when its first 16 bytes, the partition type GUID, are all zero.
        /// </summary>
        private bool IsValidGPTPartition(byte[] dataBuffer, int startIndex)
        {
            bool returnValue = true;

            if (dataBuffer[startIndex] == 0 &&
                dataBuffer[startIndex + 1] == 0 &&
                dataBuffer[startIndex + 2] == 0 &&
                dataBuffer[startIndex + 3] == 0 &&
                dataBuffer[startIndex + 4] == 0 &&
                dataBuffer[startIndex + 5] == 0 &&
                dataBuffer[startIndex + 6] == 0 &&
                dataBuffer[startIndex + 7] == 0 &&
                dataBuffer[startIndex + 8] == 0 &&
                dataBuffer[startIndex + 9] == 0 &&
                dataBuffer[startIndex + 10] == 0 &&
                dataBuffer[startIndex + 11] == 0 &&
                dataBuffer[startIndex + 12] == 0 &&
                dataBuffer[startIndex + 13] == 0 &&
                dataBuffer[startIndex + 14] == 0 &&
                dataBuffer[startIndex + 15] == 0)
            {
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Extended and Extended_13H both count as containers. Callers skip them when building
        /// readers and remove them from the final table.
        /// </summary>
        private bool IsPartitionTypeExtended(FileSystemType type)
        {
            bool returnValue = false;
            if (type == (FileSystemType)FileSystemConstants.Extended || type == (FileSystemType)FileSystemConstants.Extended_13H)
                returnValue = true;

            return returnValue;
        }

        /// <summary>
        /// A second MBR parser. When the sector has 0x55AA and its first entry is not 0xEE, it
        /// counts the non-zero type bytes among the four entries, reads that many entries in slot
        /// order from 0x1BE, and builds readers for them.
        /// </summary>
        private PartitionInfo[] GetPartitionTable(ref byte[] dataBuffer, out Dictionary<string, TORTEZA.FileSystemReader.IFileSystemReader> fileSystemReaders)
        {
            PartitionInfo[] partitionTable = null;
            fileSystemReaders = null;

            if (IsBootSignatureFound(ref dataBuffer))
            {
                if (!IsGPTFound(ref dataBuffer))
                {
                    short partitionCount = GetPartitionCount(ref dataBuffer);
                    if (partitionCount > 0)
                    {
                        partitionTable = new PartitionInfo[partitionCount];
                        short counter = 0;
                        // 0x1BE is where the first 16-byte entry starts; its type byte is at +4,
                        // its start LBA at +8 and its sector count at +12.
                        int index = 0x1BE;
                        while (counter < partitionCount)
                        {
                            partitionTable[counter] = new PartitionInfo();
                            //Boot Flag : index;
                            index++;
                            //Beginning of Partition in CHS : index; (3 bytes)
                            index += 3;
                            partitionTable[counter].FileSystemType = (FileSystemType)dataBuffer[index];
                            index++;
                            //End of Partition in CHS : index;(3 bytes)
                            index += 3;
                            partitionTable[counter].OffsetInSectors = System.BitConverter.ToUInt32(dataBuffer, index);
                            index += 4;
                            partitionTable[counter].Offset = partitionTable[counter].OffsetInSectors * SectorSizeConstants.Sector;
                            // Size in bytes; for example, 409600 sectors × 512 = 209715200 with
                            // 512-byte sectors.
                            partitionTable[counter].TotalSpace = System.BitConverter.ToUInt32(dataBuffer, index) * SectorSizeConstants.Sector;
                            index += 4;
                            counter++;
                        }
                        ReadPartialInformation(ref partitionTable, out fileSystemReaders);
                    }
                }
            }
            return partitionTable;
        }

        /// <summary>
        /// Gives each partition a PartitionId built from ReaderID and its byte offset. For NTFS,
        /// FAT32/FAT32X and the FAT16 variants it then creates the matching reader with a fresh
        /// GUID as its reader ID, lets it fill in partition details through
        /// GetPartitionInformation, and registers it under that GUID. Extended entries get an ID
        /// but no reader and no label.
        /// </summary>
        private bool ReadPartialInformation(ref PartitionInfo[] partitionTable, out Dictionary<string, TORTEZA.FileSystemReader.IFileSystemReader> fileSystemReaders)
        {
            bool returnValue = true;
            fileSystemReaders = null;
            if (partitionTable != null && partitionTable.Length > 0)
            {
                if (fileSystemReaders == null)
                    fileSystemReaders = new Dictionary<string, TORTEZA.FileSystemReader.IFileSystemReader>();
                for (int index = 0; index < partitionTable.Length; index++)
                {
                    partitionTable[index].PartitionID = new PartitionId(ReaderID, partitionTable[index].Offset.ToString());

                    if (IsPartitionTypeExtended(partitionTable[index].FileSystemType))
                        continue;

                    // The NTFS code also covers exFAT volumes: the boot sector decides, and an
                    // exFAT one is retyped exFAT_NTFS. When neither pattern matches, the partition
                    // keeps a ReaderId with no registered reader, so Scan's ContainsKey check
                    // skips it.
                    if ((FileSystemType)FileSystemConstants.NTFS == partitionTable[index].FileSystemType)
                    {
                        partitionTable[index].PartitionID.ReaderId = System.Guid.NewGuid().ToString();
                        if (returnValue == true && IsNTFSSignatureFound(partitionTable[index].BootSector))
                        {
                            NTFSReader ntfsReader = new NTFSReader(this, partitionTable[index], SysReaderInstance);
                            ntfsReader.GetPartitionInformation(ref partitionTable[index]);

                            fileSystemReaders.Add(partitionTable[index].PartitionID.ReaderId, ntfsReader);
                        }
                        else if (returnValue == true && IsexFAT(partitionTable[index].BootSector))
                        {
                            partitionTable[index].FileSystemType = (FileSystemType)FileSystemConstants.exFAT_NTFS;
                            exFATReader exfatReader = new exFATReader(this, partitionTable[index], SysReaderInstance);
                            exfatReader.GetPartitionInformation(ref partitionTable[index]);

                            fileSystemReaders.Add(partitionTable[index].PartitionID.ReaderId, exfatReader);
                        }
                    }
                    else if ((FileSystemType)FileSystemConstants.FAT_32 == partitionTable[index].FileSystemType ||
                             (FileSystemType)FileSystemConstants.FAT_32X == partitionTable[index].FileSystemType)
                    {
                        partitionTable[index].PartitionID.ReaderId = System.Guid.NewGuid().ToString();
                        FAT32Reader fat32Reader = new FAT32Reader(this, partitionTable[index], SysReaderInstance);
                        fat32Reader.GetPartitionInformation(ref partitionTable[index]);
                        fileSystemReaders.Add(partitionTable[index].PartitionID.ReaderId, fat32Reader);
                    }
                    else if ((FileSystemType)FileSystemConstants.FAT_16 == partitionTable[index].FileSystemType ||
                             (FileSystemType)FileSystemConstants.FAT_16_WITHOUT_CHS == partitionTable[index].FileSystemType ||
                             (FileSystemType)FileSystemConstants.FAT_16X == partitionTable[index].FileSystemType)
                    {
                        partitionTable[index].PartitionID.ReaderId = System.Guid.NewGuid().ToString();
                        FAT16Reader fat16Reader = new FAT16Reader(this, partitionTable[index], SysReaderInstance);
                        fat16Reader.GetPartitionInformation(ref partitionTable[index]);
                        fileSystemReaders.Add(partitionTable[index].PartitionID.ReaderId, fat16Reader);
                    }

                    try
                    {
                        // Every non-extended partition is labelled with the image file name,
                        // replacing any GPT name; for example, a path ending in \disk1.vhd gives
                        // disk1.vhd.
                        string volumeName = FilePath.Substring(FilePath.LastIndexOf("\\") + 1);
                        partitionTable[index].PartitionLabel = volumeName;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message);
                    }
                }
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Counts the non-zero type bytes of the four MBR entries at 0x1C2, 0x1D2, 0x1E2 and 0x1F2,
        /// which are 16 bytes apart.
        /// </summary>
        private short GetPartitionCount(ref byte[] buffer)
        {
            short partitionCount = 0;
            if (buffer != null && buffer.Length >= SectorSizeConstants.Sector)
            {
                if (buffer[0x1c2] != 0)
                    partitionCount++;
                if (buffer[0x1d2] != 0)
                    partitionCount++;
                if (buffer[0x1e2] != 0)
                    partitionCount++;
                if (buffer[0x1f2] != 0)
                    partitionCount++;
            }
            return partitionCount;
        }

        /// <summary>
        /// A protective 0xEE type in the first entry means the disk uses GPT.
        /// </summary>
        private bool IsGPTFound(ref byte[] dataBuffer)
        {
            bool returnValue = false;

            if (dataBuffer != null && dataBuffer.Length >= SectorSizeConstants.Sector)
            {
                if (dataBuffer[0x1C2] == 0xee)
                    returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Raises ePartitionFound for each entry. It returns true when the array has at least one
        /// entry, even if nothing is subscribed.
        /// </summary>
        private bool RaisePartitionFoundEvents(PartitionInfo[] partitionTable)
        {
            bool returnValue = false;
            if (partitionTable != null)
            {
                for (int index = 0; index < partitionTable.Length; index++)
                {
                    if (ePartitionFound != null)
                        ePartitionFound(partitionTable[index]);
                    returnValue = true;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Reports a percentage only when it is within 0–100 and higher than the last one reported;
        /// for example, 10, 5, 20 raises 10 and 20. It always returns true. Because
        /// CurrentPercentage is static, progress from one reader can suppress another's until
        /// something resets it.
        /// </summary>
        public bool RaisePercentageEvent(int percentage)
        {
            bool returnValue = true;
            if (percentage >= 0 && percentage <= 100)
            {
                if (CurrentPercentage < percentage)
                {
                    CurrentPercentage = percentage;
                    if (eUpdatePercent != null)
                        eUpdatePercent(percentage);
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Checks for the 0x55AA signature at the BootSignature indexes. A null buffer or one
        /// shorter than a sector fails.
        /// </summary>
        public bool IsBootSignatureFound(ref byte[] dataBuffer)
        {
            bool returnValue = false;
            if (dataBuffer != null && dataBuffer.Length >= SectorSizeConstants.Sector)
            {
                if ((dataBuffer[SectorSizeConstants.BootSignature2] == 0xAA) && (dataBuffer[SectorSizeConstants.BootSignature1] == 0x55))
                    returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Block index for a disk byte offset; for example, offset 5242880 with 2097152-byte blocks
        /// gives 2. It is meaningful only for dynamic images, where _blockSize is set.
        /// </summary>
        public int GetBATIndex(long diskOffset)
        {
            int batIndex = (int)Math.Floor(diskOffset / (double)_blockSize);
            return batIndex;
        }
        public int GetChunckRatio()
        {
            return _chunkRatio;
        }

        /// <summary>
        /// Reads size bytes at a virtual-disk offset. Fixed images read the file at the same
        /// offset. Dynamic images split the range at block boundaries, fill blocks whose BAT entry
        /// is uint.MaxValue with zeros and read the rest from the file. Differencing and unknown
        /// types match neither branch and return false with a null buffer, as does an out-of-range
        /// block index. Exceptions are swallowed, and the result is then false.
        /// </summary>
        public bool GetDataBufferFromDiskOffset(long diskOffset, out byte[] p_byteDataBuffer, int size)
        {
            bool returnValue = false;
            long currDiskBlockSize = 0;
            byte[] diskBuffer = new byte[size];
            byte[] tempDiskBuffer = new byte[_blockSize];
            int tempDiskBufOffset = 0;
            int blockSize = size;
            p_byteDataBuffer = null;

            try
            {
                if (CurrentVHDType == VHDTypeEnum.Dynamic)
                {
                    while (currDiskBlockSize < size)
                    {
                        //allocate the buffer for what is left of this block
                        blockSize = (int)Math.Min(size - currDiskBlockSize, _blockSize - diskOffset % _blockSize);
                        // blockSize above is the smaller of what is still wanted and what remains
                        // in the current block. For example, with 2097152-byte blocks, offset
                        // 2096640 and size 1024, the first chunk is 512 bytes and the second,
                        // starting in block 1, is the other 512.
                        tempDiskBuffer = new byte[blockSize];

                        int batIndex = GetBATIndex(diskOffset);
                        if (batIndex > (_blockAllocationTable.Length - 1) || batIndex < 0)
                            return returnValue;

                        // An unallocated block reads as zeros, because the fresh array is copied
                        // unchanged. returnValue is set true here, but the allocated branch
                        // overwrites it with each file read, so the result reflects the last chunk
                        // read from the file.
                        if (_blockAllocationTable[batIndex] == uint.MaxValue)
                        {
                            Array.Copy(tempDiskBuffer, 0, diskBuffer, tempDiskBufOffset, blockSize);

                            diskOffset += tempDiskBuffer.Length;
                            currDiskBlockSize += tempDiskBuffer.Length;
                            tempDiskBufOffset += tempDiskBuffer.Length;
                            returnValue = true;
                        }
                        else
                        {
                            int offsetInBlock = (int)(diskOffset % _blockSize);

                            // File offset = BAT entry × Sector + footer DataOffset + offset in
                            // block. For example, entry 3 with 512-byte sectors, DataOffset 512
                            // and offset-in-block 100 gives 1536 + 512 + 100 = 2148.
                            long offsetInSectors = (long)_blockAllocationTable[GetBATIndex(diskOffset)] * SectorSizeConstants.Sector + _vhdFooter.Value.DataOffset + offsetInBlock;
                            returnValue = SysReaderInstance.Read(out tempDiskBuffer, offsetInSectors, blockSize);
                            // Positions advance by the length actually returned, so after a short
                            // read the loop reads another chunk for the remainder.
                            Array.Copy(tempDiskBuffer, 0, diskBuffer, tempDiskBufOffset, tempDiskBuffer.Length);
                            tempDiskBufOffset += tempDiskBuffer.Length;
                            diskOffset += tempDiskBuffer.Length;
                            currDiskBlockSize += tempDiskBuffer.Length;
                        }
                    }//End of while (currDiskBlockSize < size)

                    // The buffer is handed out only after the whole range has been assembled.
                    p_byteDataBuffer = diskBuffer;
                }
                else if (CurrentVHDType == VHDTypeEnum.Fixed)
                {
                    returnValue = SysReaderInstance.Read(out p_byteDataBuffer, diskOffset, size);
                }
            }
            catch (Exception)
            {
            }
            return returnValue;
        }

        /// <summary>
        /// Reads and writes DriveFilePath on the StorageParams passed to the constructor, so
        /// setting it changes the caller's object. Changing it after construction does not reopen
        /// the image.
        /// </summary>
        public string FilePath
        {
            get
            {
                return _objStorageParams.FileSystemReaderParams.DriveFilePath;
            }
            set
            {
                _objStorageParams.FileSystemReaderParams.DriveFilePath = value;
            }
        }

        /// <summary>
        /// Null when no footer was found or partition parsing failed.
        /// </summary>
        public PartitionInfo[] GetPartitions()
        {
            return _partitionTable;
        }

        /// <summary>
        /// Asks each file's reader, found by the parent folder's PartitionID.ReaderId, for the
        /// file. An unknown reader ID throws from the dictionary indexer, and the catch turns that
        /// into a null result for the whole batch. Readers of other types add nothing. Returns null
        /// for empty input or when no files were collected.
        /// </summary>
        public SysFile[] GetFiles(FileID[] p_objFileIDs)
        {
            List<SysFile> objFilesCollection = null;

            try
            {
                if (p_objFileIDs != null && p_objFileIDs.Length > 0)
                {
                    objFilesCollection = new List<SysFile>();

                    TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader;
                    foreach (FileID objFileID in p_objFileIDs)
                    {
                        currentFileSystemReader = _fileSystemReaders[objFileID.ParentFolderID.PartitionID.ReaderId];
                        if (currentFileSystemReader is NTFSReader)
                        {
                            objFilesCollection.Add((currentFileSystemReader as NTFSReader).GetFile(objFileID));
                        }
                        else if (currentFileSystemReader is FAT32Reader)
                        {
                            objFilesCollection.Add((currentFileSystemReader as FAT32Reader).GetFile(objFileID));
                        }
                        else if (currentFileSystemReader is FAT16Reader)
                        {
                            objFilesCollection.Add((currentFileSystemReader as FAT16Reader).GetFile(objFileID));
                        }
                        else if (currentFileSystemReader is exFATReader)
                        {
                            objFilesCollection.Add((currentFileSystemReader as exFATReader).GetFile(objFileID));
                        }
                    }

                    if (objFilesCollection != null && objFilesCollection.Count > 0)
                        return objFilesCollection.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Starts the owning reader's folder listing when its ReaderID matches the folder's
        /// ReaderID, ignoring case; results arrive through the readers' events. Nothing here
        /// catches the KeyNotFoundException an unknown ReaderId raises. It always returns true and
        /// resets CurrentPercentage.
        /// </summary>
        public bool GetFolderFiles(FolderID p_objFolderID)
        {
            bool returnValue = true;

            TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader = null;
            if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
            {
                currentFileSystemReader = _fileSystemReaders[p_objFolderID.PartitionID.ReaderId];
                if (currentFileSystemReader != null)
                    if (0 == String.Compare(currentFileSystemReader.ReaderID, p_objFolderID.ReaderID, true))
                    {
                        currentFileSystemReader.GetFolderObjects(p_objFolderID);
                    }
            }

            CurrentPercentage = 0;

            return returnValue;
        }

        /// <summary>
        /// Node numbers of recycle-bin files whose names start with $I, and of files and folders
        /// whose names start with $R. IsFileDeleted and IsFolderDeleted collect them during Scan,
        /// and ProcessIEntries consumes them.
        /// </summary>
        private HashSet<long> _allIFilesNodeNumbers = null;
        private HashSet<long> _allRNodeNumbers = null;
        /// <summary>
        /// Cooperative stop flag. StopScan sets it; Scan, GetFolderFiles, GetFiles and Read clear
        /// it when they start; every long loop here polls it.
        /// </summary>
        private bool _isStopGetFolderObjects = false;
        /// <summary>
        /// Outside database mode this behaves like the one-argument overload. In database mode it
        /// loads the folder's rows from _DALInstance and rebuilds each SysFile from fixed column
        /// positions 0–17, so the query's column order is part of the contract. Non-resident files
        /// get their data runs from a second query keyed by column 17. Errors, including
        /// _DALInstance still being null before any Scan, are logged, and the method still returns
        /// true.
        /// </summary>
        public bool GetFolderFiles(FolderID p_objFolderID, string FolderPath)
        {
            bool returnValue = true;
            _isStopGetFolderObjects = false;

            TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader = null;
            try
            {
                if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
                {
                    currentFileSystemReader = _fileSystemReaders[p_objFolderID.PartitionID.ReaderId];
                    if (ConfigurationSettings.IsDataBaseMode == false)
                    {
                        if (currentFileSystemReader != null)
                            if (0 == String.Compare(currentFileSystemReader.ReaderID, p_objFolderID.ReaderID, true))
                            {
                                currentFileSystemReader.GetFolderObjects(p_objFolderID);
                            }
                    }
                    else
                    {
                        DataSet dataSet = _DALInstance.getFolderFilesFromDataBase(p_objFolderID, FolderPath, p_objFolderID.PartitionID.PartitionIdOrOffset.ToString());

                        foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                        {
                            if (_isStopGetFolderObjects)
                            {
                                break;
                            }

                            DataSet dataSetDataRuns = null;

                            SysFile objFile = new SysFile();

                            objFile.ActualSize = (long)dataRow[0];
                            objFile.Attributes = (int)dataRow[1];
                            objFile.Created = (DateTime)dataRow[2];
                            objFile.Deleted = (bool)dataRow[3];
                            objFile.FileID = new FileID();
                            objFile.FileID.FileNodeNumber = (long)dataRow[4];
                            objFile.FileID.ParentFolderID = new FolderID();
                            objFile.FileID.ParentFolderID.FolderNodeNumber = (long)dataRow[5];
                            objFile.FileID.ParentFolderID.PartitionID = new PartitionId();
                            objFile.FileID.ParentFolderID.PartitionID.PartitionIdOrOffset = (long)dataRow[6];
                            objFile.FileID.ParentFolderID.PartitionID.ReaderId = (string)dataRow[7];
                            objFile.FolderPath = (string)dataRow[8];
                            objFile.IsDataResident = (bool)dataRow[9];
                            objFile.LastAccess = (DateTime)dataRow[10];
                            objFile.Modified = (DateTime)dataRow[11];
                            objFile.Name = (string)dataRow[12];
                            // For resident files, column 13 is the value ReadFromNTFS later casts
                            // to long as the data's offset inside the record. For non-resident
                            // files it is replaced below by the data-run list.
                            objFile.VMReaderStream = dataRow[13];

                            if (!objFile.IsDataResident)
                            {
                                dataSetDataRuns = _DALInstance.getDataRunAttributesFromDataBase((string)dataRow[17]);
                                List<DataRunAttribute> objDataRunAttrs = getAllDataRunsAttributes(dataSetDataRuns);
                                objFile.VMReaderStream = objDataRunAttrs;
                            }

                            objFile.ShortName = (string)dataRow[14];
                            objFile.SizeOnDisk = (long)dataRow[15];
                            // ReaderStream holds the record's disk offset, which ReadFromNTFS
                            // reads for resident data.
                            objFile.ReaderStream = dataRow[16];

                            // Outside a Scan _scanningModeOn is false, so replayed files are
                            // reported but not inserted again.
                            FileSystemReader_eFileFoundEvent(objFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            CurrentPercentage = 0;

            return returnValue;
        }

        /// <summary>
        /// Builds each file from the database through GetFile, using the string as the folder path.
        /// Missing files are skipped, StopScan ends the loop early, and null is returned when
        /// nothing was found.
        /// </summary>
        public SysFile[] GetFiles(List<KeyValuePair<FileID, string>> p_listFileIDsPath)
        {
            _isStopGetFolderObjects = false;
            List<SysFile> objFilesCollection = null;

            if (p_listFileIDsPath != null && p_listFileIDsPath.Count > 0)
            {
                objFilesCollection = new List<SysFile>();

                SysFile objSysFile;
                foreach (KeyValuePair<FileID, string> tmpKeyValuePair in p_listFileIDsPath)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }

                    objSysFile = GetFile(tmpKeyValuePair.Key, tmpKeyValuePair.Value);
                    if (objSysFile != null)
                        objFilesCollection.Add(objSysFile);
                }

                if (objFilesCollection != null && objFilesCollection.Count > 0)
                    return objFilesCollection.ToArray();
            }

            return null;
        }

        public int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize)
        {
            int returnValue = -1;
            p_btBuffer = null;
            TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader = _fileSystemReaders[p_objFileID.ParentFolderID.PartitionID.ReaderId];
            return returnValue;
        }

        /// <summary>
        /// Set once in the constructor to a new GUID string. ReadPartialInformation puts it into
        /// each PartitionId, and Scan passes it to CreateDataBase.
        /// </summary>
        public string ReaderID
        {
            get
            {
                return _readerId;
            }
            set
            {
                _readerId = value;
            }
        }

        /// <summary>
        /// Scans the partitions into the scan database. It stops anything still running, then opens
        /// or creates the database for the scan type and ReaderID. For each partition it either
        /// runs the reader's normal or formatted scan (new database) or replays stored folders
        /// (existing database, after which the loop ends). Recycle-bin entries are resolved after
        /// each partition and again at the end, and progress finishes at 99 and then 100.
        /// </summary>
        public bool Scan(FSReaderScanParams p_objScanParams)
        {
            Process currentProcess = Process.GetCurrentProcess();
            currentProcess.Refresh();

            // StopScan detaches handlers from every reader and sets the stop flag, which is
            // cleared again below before scanning starts.
            StopScan();

            // Starts true when partitions exist. The per-partition branch resets it, so the final
            // value reflects the last partition handled.
            bool returnValue = _partitionTable != null;

            //Scanning process in progress...
            _scanningModeOn = true;
            _isScanningInProgress = true;
            CurrentPercentage = 0;
            _isStopGetFolderObjects = false;
            // A fresh list of parent-folder node numbers that received files;
            // UpdateDatabaseForFolderID writes it out at the end.
            _lstAllFolderContainsItem = new List<long>();
            _stopWatch.Reset();
            _stopWatch.Start();


            try
            {
                Logger.Error("InitProc");
                _DALInstance = StorageDAL.DataAccessLayerClass.Instance();
                _DALInstance.CreateDataBase(p_objScanParams.ScanType, ReaderID);
                Logger.Error("Test-1: Success");

                // For a new database the partition being scanned is recorded and committed first.
                // An existing database is reused, and the readers are not run again below.
                if (_DALInstance.m_isDataBaseExists == false)
                {
                    _DALInstance.Insert(p_objScanParams.CurrentPartitionInfoToScan, null);
                    _DALInstance.commitTransaction();
                }
                
                Logger.Error("FinProc");
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                return false;
            }

            TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader;



            foreach (PartitionInfo currentPartitionInfo in _partitionTable ?? new PartitionInfo[0])
            {
                if (_isStopGetFolderObjects)
                {
                    break;
                }

                // Volumes found by probing carry LPARTITION and are scanned only when
                // isDeletedPartitionScan is set.
                if (!p_objScanParams.isDeletedPartitionScan)
                    if (currentPartitionInfo.PartitionLabelWMI != null && currentPartitionInfo.PartitionLabelWMI.Contains(FileSystemConstants.LPARTITION))
                        continue; 

                p_objScanParams.CurrentPartitionInfoToScan = currentPartitionInfo;
                // Only a null entry in _partitionTable reaches this branch, which scans every
                // reader instead of one partition.
                if (p_objScanParams.CurrentPartitionInfoToScan == null)
                {
                    RaisePartitionFoundEvents(_partitionTable);
                    if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
                    {
                        foreach (TORTEZA.FileSystemReader.IFileSystemReader tempCurrentFileSystemReader in _fileSystemReaders.Values)
                        {
                            currentFileSystemReader = tempCurrentFileSystemReader;

                            if (eUpdatePercent != null)
                            {
                                eUpdatePercent(0);
                                Logger.Error("UpdatePercent(0)");
                            }

                            currentFileSystemReader.eFileFoundEvent += new DelFileFound(FileSystemReader_eFileFoundEvent);
                            currentFileSystemReader.eFolderFoundEvent += new DelFolderFound(FileSystemReader_eFolderFoundEvent);
                            currentFileSystemReader.eUpdatePercent += new UpdatePercent(FileSystemReader_eUpdatePercent);

                            if (p_objScanParams.ScanType == ScanType.Normal)
                                currentFileSystemReader.NormalScan(p_objScanParams);
                            else if (p_objScanParams.ScanType == ScanType.Formatted)
                                currentFileSystemReader.FormattedScan(p_objScanParams);

                        }
                    }
                    else
                        returnValue = false;
                }
                else
                {
                    try
                    {
                        returnValue = false;
                        if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
                        {
                            if (p_objScanParams.CurrentPartitionInfoToScan.PartitionID != null)
                            {
                                if (_fileSystemReaders.ContainsKey(p_objScanParams.CurrentPartitionInfoToScan.PartitionID.ReaderId))
                                {
                                    returnValue = true;
                                    currentFileSystemReader = _fileSystemReaders[p_objScanParams.CurrentPartitionInfoToScan.PartitionID.ReaderId];
                                    if (eUpdatePercent != null)
                                    {
                                        eUpdatePercent(0);
                                        Logger.Error("UpdatePercent(0)");
                                    }

                                    Logger.Error("Test-4");
                                    // Removing before adding leaves exactly one subscription.
                                    // Delegates compare equal by target and method, so -= with a
                                    // new delegate removes an earlier one, and repeated scans do
                                    // not report items twice.
                                    currentFileSystemReader.eFileFoundEvent -= new DelFileFound(FileSystemReader_eFileFoundEvent);
                                    currentFileSystemReader.eFolderFoundEvent -= new DelFolderFound(FileSystemReader_eFolderFoundEvent);
                                    currentFileSystemReader.eUpdatePercent -= new UpdatePercent(FileSystemReader_eUpdatePercent);

                                    currentFileSystemReader.eFileFoundEvent += new DelFileFound(FileSystemReader_eFileFoundEvent);
                                    currentFileSystemReader.eFolderFoundEvent += new DelFolderFound(FileSystemReader_eFolderFoundEvent);
                                    currentFileSystemReader.eUpdatePercent += new UpdatePercent(FileSystemReader_eUpdatePercent);

                                    if (!_DALInstance.m_isDataBaseExists)
                                    {
                                        // The static RawDataReader sweep flag is reset before each
                                        // reader scans, and its processed-offset set is cleared
                                        // afterwards.
                                        RawDataReader.m_IsFirstSweepThroughVolumeComplete = false;
                                        if (p_objScanParams.ScanType == ScanType.Normal)
                                            currentFileSystemReader.NormalScan(p_objScanParams);
                                        else if (p_objScanParams.ScanType == ScanType.Formatted)
                                        {
                                            currentFileSystemReader.FormattedScan(p_objScanParams);

                                            // Runs only for formatted scans of FAT16, FAT32 or
                                            // exFAT volumes, and only when the
                                            // CrossFormatSupported app setting is true. A missing
                                            // setting makes Boolean.Parse throw; the catch below
                                            // logs it after the formatted scan has already run.
                                            if (Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["CrossFormatSupported"]))
                                            {
                                                if (currentFileSystemReader is FAT16Reader || currentFileSystemReader is FAT32Reader || currentFileSystemReader is exFATReader)
                                                    ProcessNTFSonFATPartitions(currentFileSystemReader);
                                            }
                                                
                                        }

                                        if(RawDataReader.m_ProcessedDiskOffsets != null)
                                            RawDataReader.m_ProcessedDiskOffsets.Clear();
                                    }
                                    else
                                    {
                                        // An existing database is replayed through
                                        // readFoldersFromDataBase and the partition loop ends, so
                                        // the commits inside the loop are skipped on this pass.
                                        readFoldersFromDataBase();
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }

                }
                Logger.Error("Test-5");

                _DALInstance.commitTransaction();

                if(ConfigurationSettings.IsRecycledBinFileNameShown)
                    ProcessIEntries();

                _DALInstance.commitTransaction();
            }
            Logger.Error("Test-5");

            if (eUpdatePercent != null)
            {
                eUpdatePercent(99);
                Logger.Error("UpdatePercent(99)");
            }

            _DALInstance.commitTransaction();

            // ProcessIEntries clears its collections on every call, so this second pass sees only
            // recycle-bin items gathered since the last per-partition call, such as after the
            // replay break above.
            if (ConfigurationSettings.IsRecycledBinFileNameShown)
                ProcessIEntries();

            _DALInstance.commitTransaction();

            // Folder-to-item rows are written only for a new database.
            if (_scanningModeOn && !_DALInstance.m_isDataBaseExists)
                UpdateDatabaseForFolderID();

            if (eUpdatePercent != null)
            {
                eUpdatePercent(100);
                Logger.Error("UpdatePercent(100)");
            }

            CurrentPercentage = 0;

            _stopWatch.Stop();

            _isScanningInProgress = false;

            _scanningModeOn = false;
            return returnValue;
        }

        private List<long> _lstAllFolderContainsItem = null;

        /// <summary>
        /// Calls InsertIntoFolderItem once per folder node that received a file, then once more
        /// with -100. Errors are swallowed, and the list is cleared afterwards.
        /// </summary>
        internal void UpdateDatabaseForFolderID()
        {
            try
            {
                foreach (long t_folderID in _lstAllFolderContainsItem)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }

                    _DALInstance.InsertIntoFolderItem(t_folderID);
                }

                _DALInstance.InsertIntoFolderItem(-100);
            }
            catch (Exception) { }
            finally { _lstAllFolderContainsItem.Clear(); }
        }

        private Dictionary<long, SysFolder> _allRecycleBinFolders = null;
        private Dictionary<long, SysFolder> _allRecycleBinPendingFolders = null;
        private Dictionary<long, SysFile> _allRecycleBinFiles = null;       

        private bool ProcessIEntries()
        {
            bool returnValue = false;

            Dictionary<long, long> mappingINodeToRNodeNames = null;
            try
            {
                if (_allIFilesNodeNumbers != null)
                {
                    foreach (long iFileNodeNumberKey in _allIFilesNodeNumbers)
                    {
                        if (_isStopGetFolderObjects)
                        {
                            break;
                        }

                        if (_allRNodeNumbers != null)
                            foreach (long rNodeNumberKey in _allRNodeNumbers)
                            {
                                if (_isStopGetFolderObjects)
                                {
                                    break;
                                }

                                if (_allRecycleBinFolders != null && _allRecycleBinFolders.ContainsKey(rNodeNumberKey) && _allRecycleBinFiles.ContainsKey(iFileNodeNumberKey) && IsEqual(_allRecycleBinFolders[rNodeNumberKey].Name, _allRecycleBinFiles[iFileNodeNumberKey].Name))
                                {
                                    if (mappingINodeToRNodeNames == null)
                                        mappingINodeToRNodeNames = new Dictionary<long, long>();
                                    mappingINodeToRNodeNames.Add(iFileNodeNumberKey, rNodeNumberKey);
                                    returnValue = true;
                                    break;
                                }
                                else if (_allRecycleBinFiles != null && _allRecycleBinFiles.ContainsKey(rNodeNumberKey) && _allRecycleBinFiles.ContainsKey(iFileNodeNumberKey) && IsEqual(_allRecycleBinFiles[rNodeNumberKey].Name, _allRecycleBinFiles[iFileNodeNumberKey].Name))
                                {
                                    if (mappingINodeToRNodeNames == null)
                                        mappingINodeToRNodeNames = new Dictionary<long, long>();
                                    mappingINodeToRNodeNames.Add(iFileNodeNumberKey, rNodeNumberKey);
                                    returnValue = true;
                                    break;
                                }
                            }
                    }
                }
                returnValue = ChangeINameWithRName(mappingINodeToRNodeNames);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            finally
            {
                if(_allIFilesNodeNumbers != null)
                    _allIFilesNodeNumbers.Clear();
                _allIFilesNodeNumbers = null;

                if(_allRNodeNumbers != null)
                    _allRNodeNumbers.Clear();
                _allRNodeNumbers = null;

                if(_allRecycleBinFiles != null)
                    _allRecycleBinFiles.Clear();
                _allRecycleBinFiles = null;

                if(_allRecycleBinFolders != null)
                    _allRecycleBinFolders.Clear();
                _allRecycleBinFolders = null;
            }
            return returnValue;
        }

        private bool ChangeINameWithRName(Dictionary<long, long> mappingINodeToRNodeNames)
        {
            bool returnValue = false;
            Dictionary<long, RecycledBinChangedFolderClass> changedFolderNameAndPath = null;

            try
            {
                if (mappingINodeToRNodeNames != null)
                {
                    foreach (long mappingINodeKey in mappingINodeToRNodeNames.Keys)
                    {
                        if (_isStopGetFolderObjects)
                        {
                            break;
                        }

                        SysFile currentIFile = _allRecycleBinFiles[mappingINodeKey];
                        returnValue = GetOrignalFileNameFromIFileEntryFromDeletedFile(currentIFile);
                        if (returnValue == true && !String.IsNullOrEmpty(currentIFile.SavedFilePath))
                        {
                            // For example, a saved path A\B\Report gives Report.
                            string[] tempStrings = currentIFile.SavedFilePath.Split('\\');
                            // A path with no backslash splits into a single element and is
                            // skipped.
                            if (tempStrings != null && tempStrings.Length > 1)
                            {
                                string updatedPath = tempStrings[tempStrings.Length - 1];

                                if (_allRecycleBinFolders != null && _allRecycleBinFolders.ContainsKey(mappingINodeToRNodeNames[mappingINodeKey]))
                                {
                                    RecycledBinChangedFolderClass recycledBinChangedFolderClass = new RecycledBinChangedFolderClass();
                                    recycledBinChangedFolderClass.FolderNodeNumber = mappingINodeToRNodeNames[mappingINodeKey];
                                    recycledBinChangedFolderClass.OlderSysFolderName = _allRecycleBinFolders[mappingINodeToRNodeNames[mappingINodeKey]].Name;
                                    recycledBinChangedFolderClass.OlderSysFolderPath = _allRecycleBinFolders[mappingINodeToRNodeNames[mappingINodeKey]].FolderPath;
                                    // The folder's name, its PathSequence entry and the last
                                    // component of its FolderPath all take the new name, so
                                    // X\$RAB12CD becomes X\Report. The old and new values are
                                    // recorded for rewriting child paths.
                                    recycledBinChangedFolderClass.ChangedSysFolderName = _allRecycleBinFolders[mappingINodeToRNodeNames[mappingINodeKey]].Name = updatedPath;

                                    _allRecycleBinFolders[mappingINodeToRNodeNames[mappingINodeKey]].PathSequence[mappingINodeToRNodeNames[mappingINodeKey]] = updatedPath;
                                    int currentFolderPathLength = _allRecycleBinFolders[mappingINodeToRNodeNames[mappingINodeKey]].FolderPath.LastIndexOf("\\");
                                    if (currentFolderPathLength != -1)
                                    {
                                        _allRecycleBinFolders[mappingINodeToRNodeNames[mappingINodeKey]].FolderPath =
                                                            _allRecycleBinFolders[mappingINodeToRNodeNames[mappingINodeKey]].FolderPath.Remove(currentFolderPathLength + 1);
                                        recycledBinChangedFolderClass.ChangedSysFolderPath = _allRecycleBinFolders[mappingINodeToRNodeNames[mappingINodeKey]].FolderPath += updatedPath;
                                        if (changedFolderNameAndPath == null)
                                            changedFolderNameAndPath = new Dictionary<long, RecycledBinChangedFolderClass>();
                                        if (!changedFolderNameAndPath.ContainsKey(mappingINodeToRNodeNames[mappingINodeKey]))
                                            changedFolderNameAndPath.Add(mappingINodeToRNodeNames[mappingINodeKey], recycledBinChangedFolderClass);
                                        returnValue = true;
                                    }
                                }
                                else if (_allRecycleBinFiles != null && _allRecycleBinFiles.ContainsKey(mappingINodeToRNodeNames[mappingINodeKey]))
                                {
                                    _allRecycleBinFiles[mappingINodeToRNodeNames[mappingINodeKey]].Name = updatedPath;
                                    int currentFolderPathLength = _allRecycleBinFiles[mappingINodeToRNodeNames[mappingINodeKey]].FolderPath.LastIndexOf("\\");
                                    if (currentFolderPathLength != -1)
                                    {
                                        _allRecycleBinFiles[mappingINodeToRNodeNames[mappingINodeKey]].FolderPath =
                                                       _allRecycleBinFiles[mappingINodeToRNodeNames[mappingINodeKey]].FolderPath.Remove(currentFolderPathLength + 1);
                                        _allRecycleBinFiles[mappingINodeToRNodeNames[mappingINodeKey]].FolderPath += updatedPath;
                                        returnValue = true;
                                    }
                                }
                            }
                        }

                    }
                }

                if (mappingINodeToRNodeNames != null)
                {
                    foreach (long mappingINodeKey in mappingINodeToRNodeNames.Keys)
                    {
                        if (_isStopGetFolderObjects)
                        {
                            break;
                        }

                        if (_allRecycleBinFiles != null && _allRecycleBinFiles.ContainsKey(mappingINodeKey))
                        {
                            SysFile currentIFile = _allRecycleBinFiles[mappingINodeKey];
                            // The reader is found by the parent folder's ReaderID. exFAT readers
                            // are not asked to remove the file.
                            TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader = GetFileSystemReaderFrom(currentIFile.FileID.ParentFolderID.ReaderID);
                            if (currentFileSystemReader is NTFSReader)
                                (currentFileSystemReader as NTFSReader).Remove(currentIFile.FileID);
                            else if (currentFileSystemReader is FAT32Reader)
                                (currentFileSystemReader as FAT32Reader).Remove(currentIFile.FileID);
                            else if (currentFileSystemReader is FAT16Reader)
                                (currentFileSystemReader as FAT16Reader).Remove(currentIFile.FileID);

                            if (!_DALInstance.m_isDataBaseExists)
                            {
                                _DALInstance.Delete(currentIFile, null);
                            }

                            _allRecycleBinFiles.Remove(mappingINodeKey);
                        }
                    }

                    mappingINodeToRNodeNames.Clear();
                }
                mappingINodeToRNodeNames = null;

                // The order matters: folders move to the pending set before pending folders are
                // reported, and files come last so they see every renamed folder path.
                returnValue = ProcessingRecycledBinFolders(changedFolderNameAndPath);
                returnValue = ProcessPendingRecycledbinFolders();
                returnValue = ProcessingRecycledBinFiles(changedFolderNameAndPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Reports every pending folder once, through eFolderFound and, on a new database, a
        /// database insert, taking the last key in enumeration order on each pass. When a folder's
        /// parent has already been reported, the loop first climbs through any ancestors still
        /// pending and reports the topmost. It returns false, which ChangeINameWithRName then
        /// overwrites with the files' result.
        /// </summary>
        private bool ProcessPendingRecycledbinFolders()
        {
            bool returnValue = false;
            
            List<long> lastInsertedFolderIds = new List<long>();
            try
            {
                while(_allRecycleBinPendingFolders.Count > 0)
                {
                    SysFolder tempSysFolder;

                    long key = _allRecycleBinPendingFolders.Keys.ElementAt(_allRecycleBinPendingFolders.Count - 1);

                    SysFolder currentSysFolder = _allRecycleBinPendingFolders[key];
                    if (lastInsertedFolderIds.Contains(currentSysFolder.ParentFolderID))
                    {
                      
                        while (_allRecycleBinPendingFolders.ContainsKey(currentSysFolder.ParentFolderID))
                        {
                            tempSysFolder = _allRecycleBinPendingFolders[currentSysFolder.ParentFolderID];
                            currentSysFolder = tempSysFolder;
                        }

                        lastInsertedFolderIds.Add(currentSysFolder.FolderID.FolderNodeNumber);

                        if (eFolderFound != null)
                            eFolderFound(currentSysFolder);

                        if (_scanningModeOn && !_DALInstance.m_isDataBaseExists)
                        _DALInstance.Insert(currentSysFolder, null);

                        _allRecycleBinPendingFolders.Remove(currentSysFolder.FolderID.FolderNodeNumber);
                    }
                    else
                    {
                        lastInsertedFolderIds.Add(currentSysFolder.FolderID.FolderNodeNumber);

                        if (eFolderFound != null)
                            eFolderFound(currentSysFolder);

                        if (_scanningModeOn && !_DALInstance.m_isDataBaseExists)
                        _DALInstance.Insert(currentSysFolder, null);

                        _allRecycleBinPendingFolders.Remove(currentSysFolder.FolderID.FolderNodeNumber);
                    }
                }
            }
            catch(Exception)
            {
                returnValue = false;
            }
            
            return returnValue;
        }

        /// <summary>
        /// For every renamed folder whose old path a held-back folder's path contains, rewrites
        /// that path, so X\$RAB12CD\sub becomes X\Report\sub, and updates the matching PathSequence
        /// entry. Each folder then moves to _allRecycleBinPendingFolders. The source dictionary is
        /// set to null at the end.
        /// </summary>
        private bool ProcessingRecycledBinFolders(Dictionary<long, RecycledBinChangedFolderClass> changedFolderNameAndPath)
        {
            bool returnValue = true;
            if (_allRecycleBinFolders != null && _allRecycleBinFolders.Count > 0)
            {
                while (_allRecycleBinFolders.Count > 0)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }

                    long key = _allRecycleBinFolders.Keys.ElementAt(_allRecycleBinFolders.Keys.Count - 1);
                    SysFolder currentFolder = _allRecycleBinFolders[key];
                    if (changedFolderNameAndPath != null)
                    {
                        foreach (long tempKey in changedFolderNameAndPath.Keys)
                        {
                            if (_isStopGetFolderObjects)
                            {
                                break;
                            }

                            if (currentFolder.FolderPath.Contains(changedFolderNameAndPath[tempKey].OlderSysFolderPath))
                            {
                                if (currentFolder.PathSequence.ContainsKey(tempKey))
                                    currentFolder.PathSequence[tempKey] = changedFolderNameAndPath[tempKey].ChangedSysFolderName;
                                currentFolder.FolderPath = currentFolder.FolderPath.Replace(changedFolderNameAndPath[tempKey].OlderSysFolderPath,
                                                                                             changedFolderNameAndPath[tempKey].ChangedSysFolderPath);
                            }
                        }
                    }

                    if (_allRecycleBinPendingFolders == null)
                        _allRecycleBinPendingFolders = new Dictionary<long, SysFolder>();

                    // Add throws if a folder with the same node number is already pending.
                    _allRecycleBinPendingFolders.Add(currentFolder.FolderID.FolderNodeNumber, currentFolder);
                    _allRecycleBinFolders.Remove(key);
                }
            }
            _allRecycleBinFolders = null;
            return returnValue;
        }

        /// <summary>
        /// Applies the same path rewrite to each held-back file and reports it through eFileFound.
        /// On a new database it also records the parent folder and inserts the file. Afterwards the
        /// change map is cleared and the file dictionary set to null.
        /// </summary>
        private bool ProcessingRecycledBinFiles(Dictionary<long, RecycledBinChangedFolderClass> changedFolderNameAndPath)
        {
            bool returnValue = true;
            if (_allRecycleBinFiles != null && _allRecycleBinFiles.Count > 0)
            {
                while (_allRecycleBinFiles.Count > 0)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }

                    long key = _allRecycleBinFiles.Keys.ElementAt(_allRecycleBinFiles.Keys.Count - 1);
                    SysFile currentFile = _allRecycleBinFiles[key];
                    if (changedFolderNameAndPath != null)
                    {
                        foreach (long tempKey in changedFolderNameAndPath.Keys)
                        {
                            if (_isStopGetFolderObjects)
                            {
                                break;
                            }

                            if (currentFile.FolderPath.Contains(changedFolderNameAndPath[tempKey].OlderSysFolderPath))
                            {
                                currentFile.FolderPath = currentFile.FolderPath.Replace(changedFolderNameAndPath[tempKey].OlderSysFolderPath,
                                                                                            changedFolderNameAndPath[tempKey].ChangedSysFolderPath);
                            }
                        }
                    }

                    if (eFileFound != null)
                        eFileFound(currentFile);

                    if (_scanningModeOn && !_DALInstance.m_isDataBaseExists)
                    {
                        if (!_lstAllFolderContainsItem.Contains(currentFile.FileID.ParentFolderID.FolderNodeNumber))
                            _lstAllFolderContainsItem.Add(currentFile.FileID.ParentFolderID.FolderNodeNumber);

                        _DALInstance.Insert(currentFile, null);
                    }

                    _allRecycleBinFiles.Remove(key);
                }
            }
            if (changedFolderNameAndPath != null)
                changedFolderNameAndPath.Clear();
            changedFolderNameAndPath = null;
            _allRecycleBinFiles = null;
            return returnValue;
        }

        /// <summary>
        /// True when both names have the same length and agree, ignoring case, from index 2 on; for
        /// example, $IAB12CD.txt and $rab12cd.TXT match.
        /// </summary>
        private bool IsEqual(string rName, string iFileName)
        {
            bool returnValue = rName.Length == iFileName.Length;
            for (int index = 2; returnValue && index < rName.Length; index++)
            {
                if (_isStopGetFolderObjects)
                {
                    break;
                }

                char rNameChar = rName[index];
                char iFileNameChar = iFileName[index];
                if (!rNameChar.ToString().Equals(iFileNameChar.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    returnValue = false;
                    break;
                }

            }
            return returnValue;
        }

        private bool GetOrignalFileNameFromIFileEntryFromDeletedFile(SysFile currentIFile)
        {

            bool returnValue = true;
            string filePath = null;
            byte[] dataBuffer = null;
            try
            {
                SysFileIOMonitor.Instance().Reset();
                if (currentIFile.ActualSize <= 0)
                    return false;

                // Offset 0 makes Read start a new transfer for this file. Read does not use the
                // size argument.
                int result = Read(currentIFile.FileID, out dataBuffer, 0, 0, currentIFile.FolderPath);

                if (result == -1)
                    return returnValue;

                // A buffer shorter than 24 bytes makes GetString throw, and the catch logs it.
                filePath = System.Text.Encoding.Unicode.GetString(dataBuffer, 24, dataBuffer.Length - 24);
                filePath = filePath.TrimEnd(new char[] { '\u0000' });

                if (String.IsNullOrEmpty(filePath))
                    returnValue = false;

                currentIFile.SavedFilePath = filePath;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return returnValue;
        }

        private bool IsFileDeleted(SysFile p_objFile)
        {
            bool result = false;
            int folderCount = 0;
            int index = 0;

            string tempStr = p_objFile.FolderPath;

            if (!_isScanningInProgress)
                return result;

            while (index < 2)
            {
                if (_isStopGetFolderObjects)
                {
                    break;
                }

                folderCount = tempStr.IndexOf('\\');
                tempStr = tempStr.Substring(folderCount + 1);
                index++;
            }

            //Recycled Bin Items

            if (ConfigurationSettings.IsRecycledBinFileNameShown && p_objFile != null && !String.IsNullOrEmpty(tempStr) && ((tempStr.ToLower().Contains(@"Partition(FAT16)\$RECYCLE.BIN\".ToLower())) ||
                (tempStr.ToLower().Contains(@"Partition(FAT32)\$RECYCLE.BIN\".ToLower())) ||
                (tempStr.ToLower().Contains(@"Partition(exFAT)\$RECYCLE.BIN\".ToLower())) ||
                (tempStr.ToLower().Contains(@"Partition(NTFS)\$RECYCLE.BIN\".ToLower()))))
            {
                //Saving the files which is likely to be under deleted directory;
                if (_allRecycleBinFiles == null)
                    _allRecycleBinFiles = new Dictionary<long, SysFile>();
                // The first file seen for a node number is the one kept.
                if (!_allRecycleBinFiles.ContainsKey(p_objFile.FileID.FileNodeNumber))
                    _allRecycleBinFiles.Add(p_objFile.FileID.FileNodeNumber, p_objFile);

                if (p_objFile.Name.Length > 2 && p_objFile.Name[0] == '$' && (p_objFile.Name[1] == 'I' || p_objFile.Name[1] == 'i'))
                {
                    if (_allIFilesNodeNumbers == null)
                        _allIFilesNodeNumbers = new HashSet<long>();
                    if (!_allIFilesNodeNumbers.Contains(p_objFile.FileID.FileNodeNumber))
                        _allIFilesNodeNumbers.Add(p_objFile.FileID.FileNodeNumber);

                    _DALInstance.Insert(p_objFile, null);
                }
                else if (p_objFile.Name.Length > 2 && p_objFile.Name[0] == '$' && (p_objFile.Name[1] == 'R' || p_objFile.Name[1] == 'r'))
                {
                    if (_allRNodeNumbers == null)
                        _allRNodeNumbers = new HashSet<long>();
                    if (!_allRNodeNumbers.Contains(p_objFile.FileID.FileNodeNumber))
                        _allRNodeNumbers.Add(p_objFile.FileID.FileNodeNumber);
                }

                result = true;
            }

            return result;
        }

        /// <summary>
        /// Applies the same recycle-bin test to folders: held-back folders are stored by node
        /// number, and $R folders are noted for pairing.
        /// </summary>
        private bool IsFolderDeleted(SysFolder p_objFolder)
        {
            bool result = false;

            string tempStr = p_objFolder.FolderPath;
            int index = 0;
            int folderCount = 0;

            if (!_isScanningInProgress)
                return result;

            while (index < 2)
            {
                if (_isStopGetFolderObjects)
                {
                    break;
                }

                folderCount = tempStr.IndexOf('\\');
                tempStr = tempStr.Substring(folderCount + 1);
                index++;
            }

            //Recycled Bin Items
            if (ConfigurationSettings.IsRecycledBinFileNameShown && p_objFolder != null && !String.IsNullOrEmpty(tempStr) && ((tempStr.ToLower().Contains(@"Partition(FAT16)\$RECYCLE.BIN\".ToLower())) ||
                (tempStr.ToLower().Contains(@"Partition(FAT32)\$RECYCLE.BIN\".ToLower())) ||
                (tempStr.ToLower().Contains(@"Partition(exFAT)\$RECYCLE.BIN\".ToLower())) ||
                (tempStr.ToLower().Contains(@"Partition(NTFS)\$RECYCLE.BIN\".ToLower()))))
            {
                //Saving the folders which are likely to be under deleted directory;
                if (_allRecycleBinFolders == null)
                    _allRecycleBinFolders = new Dictionary<long, SysFolder>();
                if (!_allRecycleBinFolders.ContainsKey(p_objFolder.FolderID.FolderNodeNumber))
                    _allRecycleBinFolders.Add(p_objFolder.FolderID.FolderNodeNumber, p_objFolder);

                if (p_objFolder.Name.Length > 2 && p_objFolder.Name[0] == '$' && (p_objFolder.Name[1] == 'R' || p_objFolder.Name[1] == 'r'))
                {
                    if (_allRNodeNumbers == null)
                        _allRNodeNumbers = new HashSet<long>();
                    if (!_allRNodeNumbers.Contains(p_objFolder.FolderID.FolderNodeNumber))
                        _allRNodeNumbers.Add(p_objFolder.FolderID.FolderNodeNumber);
                }

                // A folder of another partition may hold the same node number: that one is not held back.
                result = _allRecycleBinFolders[p_objFolder.FolderID.FolderNodeNumber] == p_objFolder;
            }

            return result;
        }

        /// <summary>
        /// Replays every stored folder through FileSystemReader_eFolderFoundEvent, rebuilding each
        /// SysFolder from fixed columns 0–12, and reports progress scaled to 95%. Errors are logged
        /// and end the replay.
        /// </summary>
        private void readFoldersFromDataBase()
        {
            int totalProgressRange = 0;

            int previousPercentage = 0;
            int currentRow = 0;

            try
            {
                DataSet dataSet = _DALInstance.getAllFoldersFromDatabase();

                totalProgressRange = dataSet.Tables[0].Rows.Count;

                foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }

                    currentRow++;

                    SysFolder objFolder = new SysFolder();

                    objFolder.Attributes = (int)dataRow[0];
                    objFolder.Created = (DateTime)dataRow[1];
                    objFolder.Deleted = (bool)dataRow[2];
                    objFolder.FolderID = new FolderID();
                    objFolder.FolderID.FolderNodeNumber = (long)dataRow[3];
                    objFolder.ParentFolderID = (long)dataRow[4];
                    objFolder.FolderID.PartitionID = new PartitionId();
                    objFolder.FolderID.PartitionID.PartitionIdOrOffset = (long)dataRow[5];
                    objFolder.FolderID.PartitionID.ReaderId = (string)dataRow[6];
                    objFolder.FolderPath = (string)dataRow[7];
                    objFolder.LastAccess = (DateTime)dataRow[8];
                    objFolder.Modified = (DateTime)dataRow[9];
                    objFolder.Name = (string)dataRow[10];
                    objFolder.ShortName = (string)dataRow[11];
                    objFolder.ContainItems = (bool)dataRow[12];

                    FileSystemReader_eFolderFoundEvent(objFolder);

                    previousPercentage = UpdateProgressPercent(totalProgressRange, previousPercentage, currentRow);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Maps row p of n to (p × 95) / n with integer division, so row 50 of 200 gives 23, and
        /// raises it only when it is above the previous value. The computed value is returned even
        /// when raising it throws, for example when eUpdatePercent has no subscriber.
        /// </summary>
        private int UpdateProgressPercent(int totalrowCnt, int previousPercentage, int p_CurrentRow)
        {
            int currentPercentage = 0;
            try
            {
                currentPercentage = ((p_CurrentRow * 95) / totalrowCnt);

                if (currentPercentage > previousPercentage)
                    eUpdatePercent(currentPercentage);
            }
            catch (Exception) { }

            return currentPercentage;
        }

        /// <summary>
        /// Looks for NTFS data inside a FAT16, FAT32 or exFAT volume. The FAT reader supplies
        /// candidate offsets and a cloned VHDReader, partition and SysReader. An NTFSReader built
        /// on the clone tests each offset until one yields a named file or folder that passes
        /// CheckForMFTOffset; that offset is scanned and the loop stops. Items found come back
        /// through this reader's event handlers.
        /// </summary>
        private bool ProcessNTFSonFATPartitions(TORTEZA.FileSystemReader.IFileSystemReader p_currentFileSystemReader)
        {
            Logger.Error("Test-5.I");

            bool returnValue = false;
            List<long> OffsetEntries = null;
            VHDReader currentVHDReader = null;
            PartitionInfo objPartitionInfo = null;
            SysReader currentSysReader = null;
            

            if (p_currentFileSystemReader is FAT16Reader)
                returnValue = (p_currentFileSystemReader as FAT16Reader).ObtainStrayFileOffset(out OffsetEntries);
            else if (p_currentFileSystemReader is FAT32Reader)
                returnValue = (p_currentFileSystemReader as FAT32Reader).ObtainStrayFileOffset(out OffsetEntries);
            else if (p_currentFileSystemReader is exFATReader)
                returnValue = (p_currentFileSystemReader as exFATReader).ObtainStrayFileOffset(out OffsetEntries);

            if (returnValue)
            {
                try
                {
                    //Clone the VHD instance
                    if (p_currentFileSystemReader is FAT16Reader)
                        returnValue = (p_currentFileSystemReader as FAT16Reader).CloneReader(out currentVHDReader, out objPartitionInfo, out currentSysReader);
                    else if (p_currentFileSystemReader is FAT32Reader)
                        returnValue = (p_currentFileSystemReader as FAT32Reader).CloneReader(out currentVHDReader, out objPartitionInfo, out currentSysReader);
                    else if (p_currentFileSystemReader is exFATReader)
                        returnValue = (p_currentFileSystemReader as exFATReader).CloneReader(out currentVHDReader, out objPartitionInfo, out currentSysReader);

                    if (returnValue)
                    {
                        NTFSReader objNTFSreader = new NTFSReader(currentVHDReader, objPartitionInfo, currentSysReader);

                        string readerID = objNTFSreader.ReaderID;

                        //To keep reader ID Unique
                        char[] temp = objNTFSreader.ReaderID.ToCharArray();
                        Array.Reverse(temp);
                        string tempReaderId = new string(temp);

                        objNTFSreader.ReaderID = tempReaderId;

                        _fileSystemReaders.Add(tempReaderId, objNTFSreader);

                        objNTFSreader.eFileFoundEvent -= new DelFileFound(FileSystemReader_eFileFoundEvent);
                        objNTFSreader.eFolderFoundEvent -= new DelFolderFound(FileSystemReader_eFolderFoundEvent);
                        objNTFSreader.eUpdatePercent -= new UpdatePercent(FileSystemReader_eUpdatePercent);

                        objNTFSreader.eFileFoundEvent += new DelFileFound(FileSystemReader_eFileFoundEvent);
                        objNTFSreader.eFolderFoundEvent += new DelFolderFound(FileSystemReader_eFolderFoundEvent);
                        objNTFSreader.eUpdatePercent += new UpdatePercent(FileSystemReader_eUpdatePercent);

                        foreach (long offset in OffsetEntries)
                        {
                            try
                            {
                                object tempFolder = null;


                                returnValue = objNTFSreader.ProcessStrayFiles(offset, out tempFolder);
                                if (returnValue && tempFolder != null)
                                {
                                    if ((tempFolder is SysFile && (tempFolder as SysFile).Name != null) ||     //Files
                                         (tempFolder is SysFolder && (tempFolder as SysFolder).Name != null))         //Folder
                                        returnValue = objNTFSreader.CheckForMFTOffset(tempFolder);
                                }
                                else
                                    returnValue = false;

                                if (returnValue)
                                {
                                    try
                                    {
                                        // The cluster size comes from the DefaultAllocationSize
                                        // app setting. A missing or non-numeric value throws; the
                                        // catch logs it and restores the original ID.
                                        objNTFSreader.CurrentPartitionInfo.BytesPerCluster = Int64.Parse(System.Configuration.ConfigurationManager.AppSettings["DefaultAllocationSize"]);
                                        objNTFSreader.StartScan(offset);


                                        objNTFSreader.CurrentPartitionInfo.PartitionID.ReaderId = readerID;
                                        objNTFSreader.ReaderID = readerID;
                                    }
                                    catch (Exception ex)
                                    {
                                        objNTFSreader.ReaderID = readerID;
                                        Logger.Error("Test-5Excep : " + ex.StackTrace);
                                    }

                                    // Only the first offset that passes is scanned.
                                    break;
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch(Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Raises ePartitionFound for all partitions and prepares the temporary storage folder. It
        /// then runs a formatted scan on every reader, with progress 0 and 100 around each, and
        /// logs the elapsed time in whole seconds.
        /// </summary>
        public bool Scan_old(FSReaderScanParams p_objScanParams)
        {
            // This scan keeps no database, so nothing it finds is inserted in one.
            _scanningModeOn = false;
            StopScan();
            CurrentPercentage = 0;
            _isStopGetFolderObjects = false;

            bool returnValue = true;
            _stopWatch.Reset();
            _stopWatch.Start();

            if (p_objScanParams != null)
                _tempStoragePath = p_objScanParams.TmpStoragePath;

            // A TmpStoragePath from the parameters replaces the assembly-relative default.
            CreateTemporaryStoragePath(GetTemporaryStoragePath());

            RaisePartitionFoundEvents(_partitionTable);
            if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
            {
                foreach (TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader in _fileSystemReaders.Values)
                {
                    if (eUpdatePercent != null)
                        eUpdatePercent(0);
                    currentFileSystemReader.eFileFoundEvent += new DelFileFound(FileSystemReader_eFileFoundEvent);
                    currentFileSystemReader.eFolderFoundEvent += new DelFolderFound(FileSystemReader_eFolderFoundEvent);
                    currentFileSystemReader.eUpdatePercent += new UpdatePercent(FileSystemReader_eUpdatePercent);

                    RawDataReader.m_IsFirstSweepThroughVolumeComplete = false;
                    currentFileSystemReader.FormattedScan(p_objScanParams);
                    if (eUpdatePercent != null)
                        eUpdatePercent(100);
                }
            }
            else
                returnValue = false;
            CurrentPercentage = 0;
            _stopWatch.Stop();
            Logger.Error(FilePath + " file scan in " + _stopWatch.ElapsedMilliseconds / 1000 + " seconds...");
            return returnValue;
        }

        /// <summary>
        /// Reports a found folder only when eFolderFound has a subscriber; without one, nothing is
        /// held back, reported or inserted. Recycle-bin folders held back by IsFolderDeleted are
        /// reported later by ProcessIEntries.
        /// </summary>
        public void FileSystemReader_eFolderFoundEvent(SysFolder objFolder)
        {
            if (objFolder.Name.StartsWith("$"))
            {
            }

            if (eFolderFound != null)
            {
                if (!IsFolderDeleted(objFolder))
                {
                    eFolderFound(objFolder);

                    if (_scanningModeOn && !_DALInstance.m_isDataBaseExists)
                        _DALInstance.Insert(objFolder, null);
                }
            }
        }
        /// <summary>
        /// Same flow for files. On a new database, the parent folder's node number is added once to
        /// _lstAllFolderContainsItem, a List searched linearly, before the insert.
        /// </summary>
        public void FileSystemReader_eFileFoundEvent(SysFile objFile)
        {

            if (objFile.Name.StartsWith("$"))
            {
            }

            if (eFileFound != null)
            {
                if (!IsFileDeleted(objFile))
                {
                    eFileFound(objFile);

                    if (_scanningModeOn && !_DALInstance.m_isDataBaseExists)
                    {
                        if(!_lstAllFolderContainsItem.Contains(objFile.FileID.ParentFolderID.FolderNodeNumber))
                        {
                            _lstAllFolderContainsItem.Add(objFile.FileID.ParentFolderID.FolderNodeNumber);
                        }

                        _DALInstance.Insert(objFile, null);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards reader progress straight to eUpdatePercent, bypassing RaisePercentageEvent's
        /// rule that progress only increases.
        /// </summary>
        private void FileSystemReader_eUpdatePercent(int Percent)
        {
            if (eUpdatePercent != null)
            {
                eUpdatePercent(Percent);
            }
        }

        /// <summary>
        /// Subscribers to eFileFound and eFolderFound also decide whether found items reach the
        /// database, because the handlers above do nothing without them.
        /// </summary>
        public event FileFound eFileFound;
        public event FolderFound eFolderFound;
        public event PartitionFound ePartitionFound;
        public event UpdateProgress eUpdatePercent;

        /// <summary>
        /// Lists each folder through its reader without raising events, then reports files and EDB
        /// files whose chosen date lies between From and To and whose name contains TextToSearch,
        /// ignoring case. A null request, a null folder list, or From equal to DateTime.MinValue or
        /// MaxValue returns at once. Errors are logged per item and per folder, so one failure does
        /// not end the search.
        /// </summary>
        public void Search(SearchReaderParams p_objSearchReaderParams)
        {
            List<object> objList = null;
            object[] objArray = null;
            DateTime searchComparedDate = DateTime.MinValue;
            SysFile objFile = null;

            EDBFile objEDBFile = null;

            if (p_objSearchReaderParams == null || p_objSearchReaderParams.FoldersToSearch == null || p_objSearchReaderParams.From.Equals(DateTime.MinValue) || p_objSearchReaderParams.From.Equals(DateTime.MaxValue))
            {
                return;
            }

            try
            {

                objList = p_objSearchReaderParams.FoldersToSearch;
                foreach (SysFolder objFolder in objList)
                {
                    try
                    {
                        // The reader is found by the folder's ReaderID first, then by matching
                        // PartitionOffset with the folder's PartitionIdOrOffset. If neither
                        // matches, the null reader throws and the folder is skipped with a log
                        // entry.
                        TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader = GetFileSystemReaderFrom(objFolder.FolderID.ReaderID);
                        if (null != currentFileSystemReader)
                            objArray = GetFolderObjectsUnreported(currentFileSystemReader, objFolder.FolderID);
                        else
                        {
                            if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
                            {
                                currentFileSystemReader = null; int index = 0;
                                foreach (string readerId in _fileSystemReaders.Keys)
                                {
                                    if (_fileSystemReaders[readerId].PartitionOffset == objFolder.FolderID.PartitionID.PartitionIdOrOffset)
                                    {
                                        currentFileSystemReader = _fileSystemReaders[readerId];
                                        break;
                                    }
                                    index++;
                                }
                                objArray = GetFolderObjectsUnreported(currentFileSystemReader, objFolder.FolderID);
                            }
                        }


                        if (objArray != null && objArray.Length > 0)
                        {
                            foreach (object obj in objArray)
                            {
                                try
                                {
                                    if (obj != null && obj.GetType() == typeof(SysFile))
                                    {
                                        objFile = (SysFile)obj;
                                        // Filter types are compared by enum name, ignoring case.
                                        if (!p_objSearchReaderParams.FilterType.ToString().ToLower().Equals(Enum.GetName(typeof(SearchFilterType), SearchFilterType.All).ToLower()))
                                        {
                                            if (p_objSearchReaderParams.FilterType.ToString().ToLower().Equals(Enum.GetName(typeof(SearchFilterType), SearchFilterType.DateCreated).ToLower()))
                                                searchComparedDate = objFile.Created;
                                            else if (p_objSearchReaderParams.FilterType.ToString().ToLower().Equals(Enum.GetName(typeof(SearchFilterType), SearchFilterType.DateModified).ToLower()))
                                                searchComparedDate = objFile.Modified;
                                            else if (p_objSearchReaderParams.FilterType.ToString().ToLower().Equals(Enum.GetName(typeof(SearchFilterType), SearchFilterType.DateAccessed).ToLower()))
                                                searchComparedDate = objFile.LastAccess;

                                            // Both bounds are inclusive.
                                            if (searchComparedDate >= p_objSearchReaderParams.From && searchComparedDate <= p_objSearchReaderParams.To)
                                            {
                                                // With a date filter, an empty TextToSearch reports
                                                // every file in range. With All, a file needs a
                                                // non-empty TextToSearch found in its name, so All
                                                // with empty text reports nothing.
                                                if (!String.IsNullOrEmpty(objFile.Name) && !String.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch) &&
                                                    objFile.Name.ToLower().Contains(p_objSearchReaderParams.TextToSearch.ToLower()))
                                                {
                                                    if (null != eFileFound)
                                                        eFileFound(objFile);
                                                }
                                                else if (String.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch))
                                                {
                                                    if (null != eFileFound)
                                                        eFileFound(objFile);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (!String.IsNullOrEmpty(objFile.Name) && !String.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch) &&
                                                    objFile.Name.ToLower().Contains(p_objSearchReaderParams.TextToSearch.ToLower()))
                                            {
                                                if (null != eFileFound)
                                                    eFileFound(objFile);
                                            }
                                        }
                                    }
                                    else if (obj != null && obj.GetType() == typeof(EDBFile))
                                    {
                                        objEDBFile = (EDBFile)obj;
                                        if (!p_objSearchReaderParams.FilterType.ToString().ToLower().Equals(Enum.GetName(typeof(SearchFilterType), SearchFilterType.All).ToLower()))
                                        {
                                            if (p_objSearchReaderParams.FilterType.ToString().ToLower().Equals(Enum.GetName(typeof(SearchFilterType), SearchFilterType.DateCreated).ToLower()))
                                                searchComparedDate = objEDBFile.Created;
                                            else if (p_objSearchReaderParams.FilterType.ToString().ToLower().Equals(Enum.GetName(typeof(SearchFilterType), SearchFilterType.DateModified).ToLower()))
                                                searchComparedDate = objEDBFile.Modified;
                                            else if (p_objSearchReaderParams.FilterType.ToString().ToLower().Equals(Enum.GetName(typeof(SearchFilterType), SearchFilterType.DateAccessed).ToLower()))
                                                searchComparedDate = objEDBFile.LastAccess;

                                            if (searchComparedDate >= p_objSearchReaderParams.From && searchComparedDate <= p_objSearchReaderParams.To)
                                            {
                                                if (!String.IsNullOrEmpty(objEDBFile.Name) && !String.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch) &&
                                                    objEDBFile.Name.ToLower().Contains(p_objSearchReaderParams.TextToSearch.ToLower()))
                                                {
                                                    if (null != eFileFound)
                                                        eFileFound(objEDBFile);
                                                }
                                                else if (String.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch))
                                                {
                                                    if (null != eFileFound)
                                                        eFileFound(objEDBFile);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (!String.IsNullOrEmpty(objEDBFile.Name) && !String.IsNullOrEmpty(p_objSearchReaderParams.TextToSearch) &&
                                                    objEDBFile.Name.ToLower().Contains(p_objSearchReaderParams.TextToSearch.ToLower()))
                                            {
                                                if (null != eFileFound)
                                                    eFileFound(objEDBFile);
                                            }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("Exception iterating File Collection..!!!");
                                    Logger.Error(ex.Message);
                                    Logger.Error(ex.StackTrace);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception iterating Folder Collection..!!!");
                        Logger.Error(ex.Message);
                        Logger.Error(ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                Logger.Error(ex.StackTrace);
            }

        }

        /// <summary>
        /// A folder's items; the readers raise each file of it too, which a search must not report.
        /// </summary>
        private object[] GetFolderObjectsUnreported(TORTEZA.FileSystemReader.IFileSystemReader fileSystemReader, FolderID folderID)
        {
            // The field is swapped out so FileSystemReader_eFileFoundEvent sees no subscriber and
            // neither reports nor inserts the files. finally restores the handlers even if the
            // listing throws.
            FileFound fileFound = eFileFound;
            eFileFound = null;
            try
            {
                return fileSystemReader.GetFolderObjects(folderID);
            }
            finally
            {
                eFileFound = fileFound;
            }
        }

        /// <summary>
        /// Rebuilds data runs from fixed columns 0–7. If a row fails, the list is still returned
        /// with the rows read before it.
        /// </summary>
        private List<DataRunAttribute> getAllDataRunsAttributes(DataSet dt_AllDataRunAttributes)
        {
            List<DataRunAttribute> dataRunAttrs = new List<DataRunAttribute>();

            try
            {
                foreach (DataRow dataRow in dt_AllDataRunAttributes.Tables[0].Rows)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }

                    DataRunAttribute objDataRunAttr = new DataRunAttribute();

                    objDataRunAttr.Index = (long)dataRow[0];
                    objDataRunAttr.LogicalVCNOffsetInCluster = (long)dataRow[1];
                    objDataRunAttr.VCNOffset = (long)dataRow[2];
                    objDataRunAttr.LogicalClusterLength = (long)dataRow[3];
                    objDataRunAttr.ClusterLength = (long)dataRow[4];
                    objDataRunAttr.PreviousIndex = (long)dataRow[5];
                    objDataRunAttr.NextIndex = (long)dataRow[6];
                    // Column 7 is unboxed to the Operation enum, so it must hold a boxed value of
                    // that enum's underlying type.
                    objDataRunAttr.OffsetRealtiveToPreviousOperation = (DataRunAttribute.Operation)dataRow[7];

                    dataRunAttrs.Add(objDataRunAttr);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            return dataRunAttrs;
        }

        /// <summary>
        /// Loads a file record from the database by ID and folder path, using the same column
        /// layout as GetFolderFiles. When several rows match, the last one wins; no rows or an
        /// error give null.
        /// </summary>
        private SysFile GetFile(FileID p_objFileID, string FolderPath)
        {
            SysFile objSysFile = null;
            DataSet dataSetDataRuns = null;

            try
            {
                if (p_objFileID != null)
                {
                    DataSet dataSet = _DALInstance.getFileFromDataBase(p_objFileID, FolderPath);

                    foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                    {
                        if (_isStopGetFolderObjects)
                        {
                            break;
                        }

                        if (objSysFile == null)
                            objSysFile = new SysFile();
                        objSysFile.ActualSize = (long)dataRow[0];
                        objSysFile.Attributes = (int)dataRow[1];
                        objSysFile.Created = (DateTime)dataRow[2];
                        objSysFile.Deleted = (bool)dataRow[3];
                        objSysFile.FileID = new FileID();
                        objSysFile.FileID.FileNodeNumber = (long)dataRow[4];
                        objSysFile.FileID.ParentFolderID = new FolderID();
                        objSysFile.FileID.ParentFolderID.FolderNodeNumber = (long)dataRow[5];
                        objSysFile.FileID.ParentFolderID.PartitionID = new PartitionId();
                        objSysFile.FileID.ParentFolderID.PartitionID.PartitionIdOrOffset = (long)dataRow[6];
                        objSysFile.FileID.ParentFolderID.PartitionID.ReaderId = (string)dataRow[7];
                        objSysFile.FolderPath = (string)dataRow[8];
                        objSysFile.IsDataResident = (bool)dataRow[9];
                        objSysFile.LastAccess = (DateTime)dataRow[10];
                        objSysFile.Modified = (DateTime)dataRow[11];
                        objSysFile.Name = (string)dataRow[12];
                        objSysFile.VMReaderStream = dataRow[13];

                        if (!objSysFile.IsDataResident)
                        {
                            dataSetDataRuns = _DALInstance.getDataRunAttributesFromDataBase((string)dataRow[17]);
                            List<DataRunAttribute> objDataRunAttrs = getAllDataRunsAttributes(dataSetDataRuns);
                            objSysFile.VMReaderStream = objDataRunAttrs;
                        }

                        objSysFile.ShortName = (string)dataRow[14];
                        objSysFile.SizeOnDisk = (long)dataRow[15];
                        objSysFile.ReaderStream = dataRow[16];
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }

            return objSysFile;
        }

        /// <summary>
        /// Restores the last two bytes of the first 512-byte sector of an NTFS record. The 16-bit
        /// value at offset 4 points at the update sequence array, and the entry after the sequence
        /// number (bytes offset+2 and offset+3) is copied back into bytes 510 and 511. It always
        /// returns true.
        /// </summary>
        private bool IsRemoveSequenceNumber(ref byte[] dataBuffer)
        {
            bool returnValue = true;

            UInt16 offset = BitConverter.ToUInt16(dataBuffer, 0x04);
            dataBuffer[510] = dataBuffer[offset + 2];
            dataBuffer[511] = dataBuffer[offset + 3];

            return returnValue;
        }

        /// <summary>
        /// Dispatches to the reader-specific read using the file's partition reader and returns the
        /// number of bytes delivered, or -1. p_lngOffset matters only when it is 0. Successive
        /// non-resident reads of the same file continue from NumberOfClustersRead. An unknown
        /// reader ID or any other error is logged and gives -1.
        /// </summary>
        public int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize, string FilePath)
        {
            _isStopGetFolderObjects = false;
            int returnValue = -1;
            p_btBuffer = null;
            try
            {
                // A read from offset 0 starts the file anew, whatever file was read before.
                if (p_lngOffset == 0)
                    m_objActiveTransferFile = new SysFile();

                TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader = _fileSystemReaders[p_objFileID.ParentFolderID.PartitionID.ReaderId];
                if (currentFileSystemReader is NTFSReader)
                {
                    returnValue = ReadFromNTFS(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize, FilePath);
                }
                else if (currentFileSystemReader is FAT32Reader)
                {
                    returnValue = ReadFromFAT32(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize, FilePath);
                }
                else if (currentFileSystemReader is FAT16Reader)
                {
                    returnValue = ReadFromFAT16(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize, FilePath);
                }
                else if (currentFileSystemReader is exFATReader)
                {
                    returnValue = ReadFromexFAT(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize, FilePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Resident data is cut out of the 1024-byte record read at ReaderStream: after the fixup,
        /// ActualSize bytes are copied from the offset held in VMReaderStream, so offset 280 and
        /// size 100 copy bytes 280–379. Non-resident data is read chunk by chunk through
        /// SysFileIOMonitor, and the cluster count restarts when a different file is requested.
        /// Errors, including a file missing from the database, give -1.
        /// </summary>
        private int ReadFromNTFS(TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize, string FilePath)
        {
            bool returnValue = true;
            int actualReadSize = -1;
            p_btBuffer = null;

            try
            {
                NTFSReader objNTFSReader = (currentFileSystemReader as NTFSReader);
                SysFileIOMonitor objSysFileIOMonitor = SysFileIOMonitor.Instance();
                objSysFileIOMonitor.CurrentSysFile = GetFile(p_objFileID, FilePath);
                objSysFileIOMonitor.StorageReaderInstance = this;

                if (objSysFileIOMonitor.CurrentSysFile.IsDataResident)
                {
                    long length = objSysFileIOMonitor.CurrentSysFile.ActualSize;
                    long diskOffset = (long)objSysFileIOMonitor.CurrentSysFile.ReaderStream;

                    returnValue = GetDataBufferFromDiskOffset(diskOffset, out p_btBuffer, 1024);

                    IsRemoveSequenceNumber(ref p_btBuffer);

                    byte[] buffer = new byte[length];
                    Array.Copy(p_btBuffer, (long)objSysFileIOMonitor.CurrentSysFile.VMReaderStream, buffer, 0, length);
                    p_btBuffer = buffer;
                    actualReadSize = p_btBuffer.Length;
                }
                else
                {
                    if (m_objActiveTransferFile != null)
                        if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objSysFileIOMonitor.CurrentSysFile.FileID.FileNodeNumber)
                        {
                            m_objActiveTransferFile = objSysFileIOMonitor.CurrentSysFile;
                            NumberOfClustersRead = 0;
                        }

                    returnValue = objSysFileIOMonitor.GetDataBufferFromNonResidentData(objNTFSReader.CurrentSysStorageReaderInstance, objSysFileIOMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfClustersRead);
                    if (returnValue)
                        actualReadSize = p_btBuffer.Length;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return actualReadSize;
        }

        /// <summary>
        /// Only non-resident files are read, with the same transfer tracking as ReadFromNTFS;
        /// resident ones return -1. There is no try here, so errors reach Read's catch.
        /// </summary>
        private int ReadFromFAT32(TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize, string FilePath)
        {
            bool returnValue = true;
            int actualReadSize = -1;
            p_btBuffer = null;

            FAT32Reader objFAT32Reader = (currentFileSystemReader as FAT32Reader);
            SysFileIOMonitor objSysFileIOMonitor = SysFileIOMonitor.Instance();
            objSysFileIOMonitor.CurrentSysFile = GetFile(p_objFileID, FilePath);
            objSysFileIOMonitor.StorageReaderInstance = this;

            if (!objSysFileIOMonitor.CurrentSysFile.IsDataResident)
            {
                if (m_objActiveTransferFile != null)
                    if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objSysFileIOMonitor.CurrentSysFile.FileID.FileNodeNumber)
                    {
                        m_objActiveTransferFile = objSysFileIOMonitor.CurrentSysFile;
                        NumberOfClustersRead = 0;
                    }
                returnValue = objSysFileIOMonitor.GetDataBufferFromNonResidentData(objFAT32Reader.CurrentSysStorageReaderInstance, objSysFileIOMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfClustersRead);
                if (returnValue)
                    actualReadSize = p_btBuffer.Length;
            }

            return actualReadSize;
        }

        /// <summary>
        /// Same as ReadFromFAT32, for exFAT readers.
        /// </summary>
        private int ReadFromexFAT(TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize, string FilePath)
        {
            bool returnValue = true;
            int actualReadSize = -1;
            p_btBuffer = null;

            exFATReader objexFATReader = (currentFileSystemReader as exFATReader);
            SysFileIOMonitor objSysFileIOMonitor = SysFileIOMonitor.Instance();
            objSysFileIOMonitor.CurrentSysFile = GetFile(p_objFileID, FilePath);
            objSysFileIOMonitor.StorageReaderInstance = this;

            if (!objSysFileIOMonitor.CurrentSysFile.IsDataResident)
            {
                if (m_objActiveTransferFile != null)
                    if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objSysFileIOMonitor.CurrentSysFile.FileID.FileNodeNumber)
                    {
                        m_objActiveTransferFile = objSysFileIOMonitor.CurrentSysFile;
                        NumberOfClustersRead = 0;
                    }
                returnValue = objSysFileIOMonitor.GetDataBufferFromNonResidentData(objexFATReader.CurrentSysStorageReaderInstance, objSysFileIOMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfClustersRead);
                if (returnValue)
                    actualReadSize = p_btBuffer.Length;
            }
            return actualReadSize;
        }

        /// <summary>
        /// Same as ReadFromFAT32, for FAT16 readers.
        /// </summary>
        private int ReadFromFAT16(TORTEZA.FileSystemReader.IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize, string FilePath)
        {
            bool returnValue = true;
            int actualReadSize = -1;
            p_btBuffer = null;

            FAT16Reader objFAT16Reader = (currentFileSystemReader as FAT16Reader);
            SysFileIOMonitor objSysFileIOMonitor = SysFileIOMonitor.Instance();
            objSysFileIOMonitor.CurrentSysFile = GetFile(p_objFileID, FilePath);
            objSysFileIOMonitor.StorageReaderInstance = this;

            if (!objSysFileIOMonitor.CurrentSysFile.IsDataResident)
            {
                if (m_objActiveTransferFile != null)
                    if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objSysFileIOMonitor.CurrentSysFile.FileID.FileNodeNumber)
                    {
                        m_objActiveTransferFile = objSysFileIOMonitor.CurrentSysFile;
                        NumberOfClustersRead = 0;
                    }

                returnValue = objSysFileIOMonitor.GetDataBufferFromNonResidentData(objFAT16Reader.CurrentSysStorageReaderInstance, objSysFileIOMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfClustersRead);
                if (returnValue)
                    actualReadSize = p_btBuffer.Length;
            }
            return actualReadSize;
        }

        /// <summary>
        /// Sets the stop flag this class polls, detaches its handlers from every reader so late
        /// events are dropped, and asks each reader to stop.
        /// </summary>
        public void StopScan()
        {
            _isStopGetFolderObjects = true;
            if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
            {
                foreach (string partitionId in _fileSystemReaders.Keys)
                {
                    _fileSystemReaders[partitionId].eFileFoundEvent -= new DelFileFound(FileSystemReader_eFileFoundEvent);
                    _fileSystemReaders[partitionId].eFolderFoundEvent -= new DelFolderFound(FileSystemReader_eFolderFoundEvent);
                    _fileSystemReaders[partitionId].eUpdatePercent -= new UpdatePercent(FileSystemReader_eUpdatePercent);
                    _fileSystemReaders[partitionId].StopScan();
                }
            }
        }

        /// <summary>
        /// Calls Dispose from the finalizer. Dispose does not suppress finalization, so after an
        /// explicit Dispose this call runs SysReader.Dispose a second time.
        /// </summary>
        ~VHDReader()
        {
            Dispose();
        }

        /// <summary>
        /// Resets the shared progress counter, drops the reader dictionary and disposes the
        /// SysReader; the file-system readers themselves are not disposed here.
        /// </summary>
        public void Dispose()
        {
            CurrentPercentage = 0;
            if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
            {
                _fileSystemReaders.Clear();
                _fileSystemReaders = null;
            }
            if (SysReaderInstance != null)
                SysReaderInstance.Dispose();
        }
    }
}

/*
 * Carves files out of raw disk data read through a VHDReader. It finds each file's length from its
 * own headers, frame chain or end marker, and records it as one data run in a SysFile.
 * GenerateFileFromRawData is the entry point: it skips start offsets already carved and dispatches
 * on the file type ID to a reader for MP3, compound-file Office, OOXML, RIFF, BMP or
 * trailer-terminated types. Each reader adds the cluster offsets it scans to a caller-owned set,
 * while the static set m_ProcessedDiskOffsets keeps only the start offsets of successful carves.
 * The static stop flag ends every scanning loop early, and the static counter gives each carved
 * file a distinct name.
 */
using PrinoVex.FileSignatures;
using TORTEZA.FileSystemItems;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using System.Runtime.CompilerServices;

namespace PrinoVex.VHDStorage
{
    /// <summary>
    /// All state is static and shared by every caller, so the counter, the stop flag and the
    /// carved-offset set carry over from one carve to the next.
    /// </summary>
    internal class RawDataReader
    {
        /// <summary>
        /// Running number appended to carved file names. Both GenerateFileFromRawData and
        /// ConstructRawOfficeFiles post-increment it, so one carved OLE file uses two numbers.
        /// </summary>
        private static long S_longRawFilesIterator = 0;
        /// <summary>
        /// Polled by every scanning loop here, which stops at its next pass when this is set.
        /// GenerateFileFromRawData resets it to false on entry, so a stop set before a carve starts
        /// does not reach that carve.
        /// </summary>
        internal static volatile bool m_boolIsStopScan = false;
        /// <summary>
        /// Once true, GenerateFileFromRawData returns false at once for any offset.
        /// </summary>
        internal static volatile bool m_IsFirstSweepThroughVolumeComplete = false;
        /// <summary>
        /// Start offsets of files already carved successfully, checked so the same start is never
        /// carved twice. This is separate from the per-call set of every scanned cluster offset.
        /// </summary>
        internal static HashSet<long> m_ProcessedDiskOffsets = new HashSet<long>
        (); 

        private static readonly ILog ErrorLogger = LogManager.GetLogger(typeof(RawDataReader));

        /// <summary>
        /// Tells whether a folder for the type already exists in p_AllFolders, whose keys are
        /// negated type IDs. Any exception is logged and reported as false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool CheckIfFolderForExtensionIsCreated(int f_intFileTypeID, ref Dictionary<long, Dictionary<long, object>> p_AllFolders)
        {
            bool result = false;
            try
            {
                // InverseID negates the ID, so type 5 is looked up under key -5.
                long id = InverseID(f_intFileTypeID );
                result = p_AllFolders.ContainsKey(id);
            }
            catch (Exception ex)
            {
                ErrorLogger.Error(ex );
            }
            return result;
        }

        /// <summary>
        /// Returns the negated ID: x - 2x = -x, so 7 gives -7 and 0 gives 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int InverseID(int p_intFileTypeID)
        {
            try
            {
                return p_intFileTypeID - (p_intFileTypeID * 2);
            }
            catch (Exception ex)
            {
                ErrorLogger.Error(ex);
                return -1;
            }
        }
        /// <summary>
        /// Chooses a carving strategy by p_intFileTypeID and, on success, names the SysFile and
        /// records p_longOffset as carved. p_objFileFromRaw is null only when the call is skipped;
        /// otherwise a new SysFile is returned even on failure. The OLE and OOXML readers may
        /// change p_intFileTypeID through ref to a more exact type, and that new type decides the
        /// name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool GenerateFileFromRawData(VHDReader p_sysStorageReaderInstance, long p_longClusterSize, long p_longOffset, out SysFile p_objFileFromRaw, ref int p_intFileTypeID, ref HashSet<long> p_hashAllProcessedDiskOffsets)
        {
            bool result = false;
            long rawEndOffset = -1;
            p_objFileFromRaw = null;
            string ext = string.Empty;
            // Clears any earlier stop request so this carve's loops run.
            m_boolIsStopScan = false;

            if (m_IsFirstSweepThroughVolumeComplete) return result;

            // Already-carved starts are refused here, the same test CheckDuplication performs.
            if (m_ProcessedDiskOffsets != null && m_ProcessedDiskOffsets.Count > 0)
                if (m_ProcessedDiskOffsets.Contains(p_longOffset)) return result;

            p_objFileFromRaw = new SysFile();

            try
            {
                switch (p_intFileTypeID)
                {
                    // For MP3, ReadMP3File returns false once the frame chain breaks, which is the
                    // normal end. rawEndOffset then holds the summed byte length of all frames,
                    // not an end offset, which is why the length-based overload is used.
                    case (int)FileTypeIDEnum.FileType.Music:
                        result = ReadMP3File(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_intFileTypeID, out rawEndOffset, ref p_hashAllProcessedDiskOffsets);
                        // -1 means not even one frame was measured, so no file is produced.
                        if (!result && (rawEndOffset != -1))
                        {
                            result = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, rawEndOffset, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                        }
                        break;
                    // Compound-file Office documents, where the subtype is read from the summary
                    // properties.
                    case (int)FileTypeIDEnum.FileType.OLE:
                        result = ConstructRawOfficeFiles(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, out rawEndOffset, ref p_intFileTypeID, p_objFileFromRaw, ref p_hashAllProcessedDiskOffsets);
                        break;
                    // OOXML is confirmed by unzipping the bytes up to the zip trailer and reading
                    // the content-types part.
                    case (int)FileTypeIDEnum.FileType.OOXML:
                        result = ConstructRawOOXMLFiles(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, ref p_intFileTypeID, out rawEndOffset, p_objFileFromRaw, ref p_hashAllProcessedDiskOffsets);
                        break;
                    // AVI and WAV share the RIFF header, whose size field gives the length.
                    case (int)FileTypeIDEnum.FileType.AVI:
                    case (int)FileTypeIDEnum.FileType.WAV:
                        result = ReadRIFFBasedFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.BMP:
                        result = ReadBMPFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    // Any other type is bounded by searching forward for its trailer signature.
                    // rawEndOffset is then an absolute disk offset, so the offset-based overload
                    // is used.
                    default:
                        result = ValidateFileBounds(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_intFileTypeID, out rawEndOffset, ref p_hashAllProcessedDiskOffsets);
                        if (result)
                            result = ConvertRawDataClusterToDataRuns(p_objFileFromRaw, p_longOffset, rawEndOffset, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                        break;
                }

                if (result)
                {
                    // The enum name doubles as the name prefix and, in lower case, the extension.
                    // For example, type BMP with counter 7 gives "BMP7.bmp".
                    ext = ((FileTypeIDEnum.FileType)p_intFileTypeID).ToString(); 
                    // For OLE files this replaces the author-based name set inside
                    // ConstructRawOfficeFiles.
                    p_objFileFromRaw.Name = ext + S_longRawFilesIterator++ + "." + ext.ToLower();
                    p_objFileFromRaw.Modified = p_objFileFromRaw.Created = p_objFileFromRaw.LastAccess = DateTime.Today;
                    // Only successful starts are recorded, so a failed offset can be tried again
                    // later.
                    m_ProcessedDiskOffsets.Add(p_longOffset);
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }         
            return result;
        }

        /// <summary>
        /// Finds the zip end by trailer search, copies those bytes to a temporary archive, extracts
        /// it and reads the content types to refine the type ID. The temporary folder is removed
        /// afterwards whether or not extraction worked. All OOXML carves share one fixed archive
        /// path and one fixed folder path, so each carve must finish before the next starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConstructRawOOXMLFiles(VHDReader p_sysStorageReaderInstance, long p_longOffset, long p_longClusterSize, ref int p_intFileTypeID, out long p_RawDataEndOffset, SysFile p_objRawFile, ref HashSet<long> p_hashAllProcessedDiskOffsets)
        {
            p_RawDataEndOffset = -1;
            bool result = false;
            
            try
            {
                result = ValidateFileBounds(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_intFileTypeID, out p_RawDataEndOffset, ref p_hashAllProcessedDiskOffsets);

                if (result)
                {
                    // This result is overwritten by the next line. If no archive was written,
                    // extraction fails and logs, and that decides the outcome.
                    result = SaveOOXmlAsZip(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_RawDataEndOffset);

                    result = ExtractOOXMLArchive();

                    if (result)
                    {
                        string extractedPath = GetExtractFolderPath();
                        // Its return value is ignored. When no part name matches, the type stays
                        // OOXML and the file is still carved.
                        ParseContentTypeXML(extractedPath, ref p_intFileTypeID);
                        // p_RawDataEndOffset is absolute here, so the offset-based overload
                        // computes the length.
                        result = ConvertRawDataClusterToDataRuns(p_objRawFile, p_longOffset, p_RawDataEndOffset, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }

                    EmptyTemporaryDirectory();
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }
            return result;
        }
        
        /// <summary>
        /// Writes the disk bytes from p_longOffset up to p_longEndOffset into the temporary zip
        /// path. The length is cast to int, so the span must fit in a single buffer read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool SaveOOXmlAsZip(VHDReader p_objSysStorageReader, long p_longOffset, long p_longClusterSize, long p_longEndOffset)
        {
            bool result = false;
            byte[] buffer = null;
            try
            {
                string temporaryZipArchivePath = GetTemporaryArchivePath();
                p_objSysStorageReader.GetDataBufferFromDiskOffset(p_longOffset, out buffer, (int)(p_longEndOffset - p_longOffset));             
                File.WriteAllBytes(temporaryZipArchivePath, buffer);
                result = true;
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }
            return result;
        }

        /// <summary>
        /// Scans Override elements for their part-name attribute and sets the type from the first
        /// identifier each part contains, checking XLSX, then PPTX, then DOCX. Parts are visited in
        /// document order, so the last part that matches decides the type. Returns true whenever
        /// the file exists and parses, even if nothing matched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ParseContentTypeXML(string p_strXMLDirectory, ref int p_intFileTypeID)
        {
            bool result = false;
            try
            {
                string finalPath = p_strXMLDirectory + @"\" + Common.OOXMLContentTypeName;
                if (File.Exists(finalPath))
                {
                    XDocument xmlDocument = XDocument.Load(finalPath);
                    // Override elements sit in the root's default namespace, so the name must
                    // carry it to match.
                    XNamespace xNameSpace = xmlDocument.Root.GetDefaultNamespace();
                    // This is the "{namespace}local" string form of an XName, which Descendants
                    // accepts through the implicit string conversion.
                    string key = "{" + xNameSpace.ToString() + "}" + Common.OOXMLOverrideAttributeName;
                    // Reads the attribute without a namespace, since OOXML attributes are
                    // unqualified. A missing attribute yields null, which the loop skips.
                    var contentData = from DescendantNodes in xmlDocument.Root.Descendants(key) select (string)DescendantNodes.Attribute(Common.OOXMLPartNameAttribute);
                    foreach (string partName in contentData)
                    {
                        if (partName != null)
                        {

                            if (partName.Contains(Common.XLSXIdentifierInOOXML))
                                p_intFileTypeID = (int)FileTypeIDEnum.FileType.XLSX;
                            else if (partName.Contains(Common.PPTXIdentifierInOOXML))
                                p_intFileTypeID = (int)FileTypeIDEnum.FileType.PPTX;
                            else if (partName.Contains(Common.DOCXIdentifierInOOXML))
                                p_intFileTypeID = (int)FileTypeIDEnum.FileType.DOCX;
                        }
                    }
                    result = true;
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }
            return result;
        }

        /// <summary>
        /// Builds the archive path under the working directory, creating the temp folder on demand.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetTemporaryArchivePath()
        {
            string tempFolderPath = Environment.CurrentDirectory + "\\" + Common.TempStorageFolderName;
            string subFolderName = "Temp.zip";
            if (!Directory.Exists(tempFolderPath))
            {
                Directory.CreateDirectory(tempFolderPath);
            }
            return tempFolderPath + @"\" + subFolderName; 
        }
        /// <summary>
        /// Unlike GetTemporaryArchivePath, this does not create any folder;
        /// ZipFile.ExtractToDirectory creates the target.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetExtractFolderPath()
        {
            string tempFolderPath = Environment.CurrentDirectory + "\\" + Common.TempStorageFolderName;
            string subFolderName = "Temp";
            return tempFolderPath + @"\" + subFolderName;
        }
        /// <summary>
        /// Deletes the archive and then the whole temp folder, extracted files included.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void EmptyTemporaryDirectory()
        {
            // This call creates the temp folder if it is missing, so the folder exists and is
            // deleted below in either case.
            string temporaryZipArchivePath = GetTemporaryArchivePath();
            string parentFolderpath = Path.GetDirectoryName(temporaryZipArchivePath);
            try
            {
                if (File.Exists(temporaryZipArchivePath))
                    File.Delete(temporaryZipArchivePath);
                // Recursive delete clears the extract subfolder too.
                if (Directory.Exists(parentFolderpath))
                    Directory.Delete(parentFolderpath, true);
            }
            catch (Exception ex)
            {
                ErrorLogger.Error(ex);
            }
        }

        /// <summary>
        /// Unzips the temporary archive into a clean folder. Only the exception message is logged
        /// on failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ExtractOOXMLArchive()
        {
            bool result = false;
            try
            {
                string zipArchivePath = GetTemporaryArchivePath();
                string extractFolderPath = GetExtractFolderPath();
                // A leftover folder from an earlier carve is removed first, because extraction
                // fails when target files already exist.
                if (Directory.Exists(extractFolderPath))
                {
                    Directory.Delete(extractFolderPath, true);
                }
                ZipFile.ExtractToDirectory(zipArchivePath, extractFolderPath);
                result = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Follows consecutive MP3 frames cluster by cluster, adding each frame's size into
        /// p_RawDataEndOffset. The offset of the next expected frame header moves across cluster
        /// boundaries. The return value is false once a frame header is not found, and the caller
        /// treats that as the normal end.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadMP3File(VHDReader p_sysStorageInstance, long p_longOffset, long p_longClusterSize, int p_intFileTypeID, out long p_RawDataEndOffset, ref HashSet<long> p_hashAllProcessedDiskOffsets)
        {
            p_RawDataEndOffset = -1;
            bool result = true;
            byte[] deviceDataReadBuffer = null;
            bool isReadNextCluster = false;
            int intSignatureOffset = 0;
            int offsetInNextFrame = 0;

            // Only the first cluster is read here; later clusters are read in the loop when a
            // frame runs past the buffer end.
            result = p_sysStorageInstance.GetDataBufferFromDiskOffset(p_longOffset, out deviceDataReadBuffer, (int)p_longClusterSize);
            if (result)
            {
                // When the cluster begins with this three-byte marker, frame parsing starts at
                // byte 10 instead of 0.
                if (deviceDataReadBuffer[0] == 0x49 && deviceDataReadBuffer[1] == 0x44 && deviceDataReadBuffer[2] == 0x33)
                    intSignatureOffset = 10;           
                
            }
            // The loop ends when a frame is missing or a read fails without a pending cluster. If
            // the stop flag is seen, the loop breaks with the last result unchanged.
            while (result || isReadNextCluster)
            {
                if (m_boolIsStopScan)
                {
                    break;
                }

                if (isReadNextCluster )
                {
                    // The next cluster is assumed to follow on disk directly, and the signature
                    // offset already points into it.
                    p_longOffset += p_longClusterSize;
                    result = p_sysStorageInstance.GetDataBufferFromDiskOffset(p_longOffset, out deviceDataReadBuffer, (int)p_longClusterSize);
                    isReadNextCluster = false;

                    // Every cluster consumed by the frame chain is recorded so the caller can skip
                    // it when scanning.
                    if (p_hashAllProcessedDiskOffsets == null)
                        p_hashAllProcessedDiskOffsets = new HashSet<long>();

                    if (!p_hashAllProcessedDiskOffsets.Contains(p_longOffset))
                        p_hashAllProcessedDiskOffsets.Add(p_longOffset);
                }

                if (result)
                {
                    result = ReadMP3Frames(ref deviceDataReadBuffer, out isReadNextCluster, ref intSignatureOffset, ref offsetInNextFrame, ref p_RawDataEndOffset);
                }
            }
            return result;
           
        }

        /// <summary>
        /// Reads one MP3 frame header at p_intSignatureOffset and works out its byte length from
        /// the bitrate, sampling rate and padding. It advances the offset to the next header,
        /// within this buffer or into the next cluster. The accumulated length grows by the frame
        /// size each time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadMP3Frames(ref byte[] p_byteDataBuffer, out bool p_boolReadNextCluster, ref int p_intSignatureOffset, ref int p_intOffsetInNextFrame, ref long p_longRawDataEndOffset)
        {
            bool isSignatureFound = false;
            p_boolReadNextCluster = false;
            try
            {
                isSignatureFound = FileTypeSignatures.IsMP3SignatureFound(ref p_byteDataBuffer, p_intSignatureOffset);
                if (isSignatureFound)
                {
                    int frameSize = 0;
                    // Bytes +1 and +2 are needed to decode the header.
                    if (p_intSignatureOffset >= p_byteDataBuffer.Length - 2)
                        return false; //the rest of the signature is in Cluster N + 1

                    // The fields come from header bytes 1 and 2: a version bit, two layer bits, a
                    // four-bit bitrate index, two sampling-rate bits and a padding bit.
                    byte byteSecondByte = (byte)(p_byteDataBuffer[p_intSignatureOffset + 1] & 0x0f);
                    byte byteVersionKey = (byte)((p_byteDataBuffer[p_intSignatureOffset + 1] & 0x08) >> 3); //(ID of the signature)
                    byte byteLayerKey = (byte)((byteSecondByte & 0x06) >> 1);
                    byte byteThirdByte = (byte)(p_byteDataBuffer[p_intSignatureOffset + 2] & 0xf0);
                    byte byteBitRateKey = (byte)((byteThirdByte & 0xf0) >> 4);
                    byte byteSamplingRateKey = (byte)((p_byteDataBuffer[p_intSignatureOffset + 2] & 0x0c) >> 2);
                    byte bytePaddingBit = (byte)((p_byteDataBuffer[p_intSignatureOffset + 2] & 0x02) >> 1);

                    // The bitrate table's column depends on version and layer; its row is the
                    // bitrate index.
                    int intColumnIndex = MP3Encoding.ObtainColumnIndexForBitrates(byteVersionKey, byteLayerKey);
                    int intBitRateValue = MP3Encoding.BitrateEncoding[byteBitRateKey, intColumnIndex];  //Get Bitrate value
                    // The sampling-rate table is indexed by the two rate bits and the one-bit
                    // version key.
                    int intSamplingRateValue = MP3Encoding.FrequencyEncoding[byteSamplingRateKey, byteVersionKey];//Get Sampling Rate Value

                    if (bytePaddingBit == 0)
                    {
                        // The size is 144 × bitrate × 1000 / sample rate in integer arithmetic. At
                        // 128 kbps and 44100 Hz that is 18,432,000 / 44100 = 417, and with padding
                        // 418.
                        frameSize = 144 * (intBitRateValue * 1000) / intSamplingRateValue;
                    }
                    else
                    {
                        frameSize = (144 * (intBitRateValue * 1000) / intSamplingRateValue) + bytePaddingBit;
                    }
                    // The frame reaches or passes the buffer end. Example: buffer 4096, header at
                    // 3900, frame 418; the frame overruns by 418 - 196 = 222, so the next header
                    // is at 222 in the next cluster.
                    if (p_intSignatureOffset + frameSize >= p_byteDataBuffer.Length)
                    {
                        p_intOffsetInNextFrame = frameSize - (p_byteDataBuffer.Length - p_intSignatureOffset);
                        p_intSignatureOffset = p_intOffsetInNextFrame;
                        p_boolReadNextCluster = true;
                    }
                    else
                    {
                        p_boolReadNextCluster = false;
                        p_intOffsetInNextFrame = 0;
                        p_intSignatureOffset = p_intSignatureOffset + frameSize;
                    }

                    // The length starts at -1, which means no frame was measured yet.
                    p_longRawDataEndOffset = Math.Max(p_longRawDataEndOffset, 0) + frameSize;
                    // This counts as a found frame even when its end lies in the next cluster.
                    isSignatureFound = true;
                }
                else
                    isSignatureFound = false;
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
                isSignatureFound = false;
                p_boolReadNextCluster = false;
                return isSignatureFound;
            }
            return isSignatureFound;
        }

        /// <summary>
        /// Reads the first cluster and takes the file length from the RIFF size field. That length
        /// is passed on as the run length, not as an end offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadRIFFBasedFile(VHDReader p_sysStorageReaderInstance, long p_longOffset, long p_longClusterSize, SysFile p_objFileFromRaw, int p_intFileTypeID, ref HashSet<long> p_hashAllProcessedDiskOffsets)
        {
            bool result = false;
            byte[] buffer = null;
            try
            {
                result = p_sysStorageReaderInstance.GetDataBufferFromDiskOffset(p_longOffset, out buffer, (int)p_longClusterSize);
                if (result)
                {
                    long longFileSizeInBytes = 0;
                    // An error from the size read, such as a buffer shorter than 8 bytes, gives
                    // false.
                    result = ReadRIFFBasedFileSize(ref buffer, out longFileSizeInBytes);
                    if (result)
                    {
                        result = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }
            return result;
        }

        /// <summary>
        /// Reads the little-endian 32-bit chunk size at bytes 4 to 7 and adds the 8-byte chunk
        /// header it excludes. A size field of 1000 gives 1008 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadRIFFBasedFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes)
        {
            bool result = false;
            f_longFileSizeInBytes = 0;
            try
            {
                int offSet = 0;
                offSet += 4;
                // A size of 0x80000000 or more reads as negative and is kept as it is; this method
                // does not check it.
                f_longFileSizeInBytes = BitConverter.ToInt32(f_byteDataBuffer, offSet);
                f_longFileSizeInBytes = f_longFileSizeInBytes + 8;
                result = true;
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadBMPFile(VHDReader p_sysStorageReaderInstance, long p_longOffset, long p_longClusterSize, SysFile p_objFileFromRaw, int p_intFileTypeID, ref HashSet<long> p_hashAllProcessedDiskOffsets)
        {
            bool result = false;
            byte[] buffer = null;
            try
            {
                result = p_sysStorageReaderInstance.GetDataBufferFromDiskOffset(p_longOffset, out buffer, (int)p_longClusterSize);
                if (result)
                {
                    long longFileSizeInBytes = 0;
                    result = ReadBMPFileSize(ref buffer, out longFileSizeInBytes);
                    if (result)
                    {
                        result = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, longFileSizeInBytes , p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }
            return result;
        }

        /// <summary>
        /// Reads the BMP file size stored at bytes 2 to 5 and rejects negative sizes and sizes
        /// above the cap.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadBMPFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes)
        {
            bool result = false;
            f_longFileSizeInBytes = 0;
            // 20971520 is 20 × 1024 × 1024, a 20 MiB upper bound for a carved bitmap.
            long maxBMPFileSizeConsidered = 20971520;
            try
            {
                int offSet = 0;
                offSet += 2;
                f_longFileSizeInBytes = BitConverter.ToInt32(f_byteDataBuffer, offSet);
                // A zero size passes this check.
                if (f_longFileSizeInBytes < 0 || f_longFileSizeInBytes > maxBMPFileSizeConsidered)
                    return result;
                result = true;
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }
            return result;
        }

        /// <summary>
        /// Bounds a compound-file document and reads its author and application name, then maps the
        /// application name to DOC, PPT or XLS. The type ID changes through ref even when sizing
        /// fails. The file is named from the author, the counter and the refined extension, but the
        /// caller renames it when the carve succeeds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConstructRawOfficeFiles(VHDReader p_sysStorageReaderInstance, long p_longOffset, long p_longClusterSize, out long f_longRawDataEnd, ref int p_intFileTypeID, SysFile p_objFileFromRaw, ref HashSet<long> p_hashAllProcessedDiskOffsets)
        {
            bool result = false;
            string fileAuthor = string.Empty;
            string officeApp = string.Empty;
            f_longRawDataEnd = -1;

            result = ReadRawOffice97_2003Files(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, out f_longRawDataEnd, out fileAuthor, out officeApp);
            // f_longRawDataEnd is absolute here, so the offset-based overload subtracts the start.
            if (result)
                result = ConvertRawDataClusterToDataRuns(p_objFileFromRaw, p_longOffset, f_longRawDataEnd, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);

            // The application name is empty when the summary stream was not found, and then the
            // type stays OLE.
            if (officeApp.Contains("Word"))
                p_intFileTypeID = (int)FileTypeIDEnum.FileType.DOC;
            else if (officeApp.Contains("PowerPoint"))
                p_intFileTypeID = (int)FileTypeIDEnum.FileType.PPT;
            else if (officeApp.Contains("Excel"))
                p_intFileTypeID = (int)FileTypeIDEnum.FileType.XLS;

            string fileExtension = ((FileTypeIDEnum.FileType)p_intFileTypeID).ToString();
            p_objFileFromRaw.Name = fileAuthor + S_longRawFilesIterator++ + "." + fileExtension.ToLower();
            return result;
        }

        /// <summary>
        /// Walks the compound-file header to the directory, finds the summary stream, reads its
        /// author and application properties, and sizes the file from the FAT. The compound file is
        /// assumed to use 512-byte sectors, with sector n starting at (n + 1) × 512 from the file
        /// start, because the header fills the first sector.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadRawOffice97_2003Files(VHDReader p_sysStorageReaderInstance, long p_longOffset, long p_longClusterSize, out long p_longRawDataEndOffset, out string p_strFileAuthor, out string p_strOfficeApp)
        {
            p_longRawDataEndOffset = 0;
            p_strFileAuthor = string.Empty;
            p_strOfficeApp = string.Empty;

            bool result = false;
            byte[] buffer = null;

            //CompoundFile Header Constants
            int intCompoundFileDirectoryFirstSecID = 0;
            long longCompoundFileDirectoryOffset = 0;
            int intPropertySetOffset = 0;

            try
            {
                result = p_sysStorageReaderInstance.GetDataBufferFromDiskOffset(p_longOffset, out buffer, (int)p_longClusterSize);
                if (result)
                {
                    intCompoundFileDirectoryFirstSecID = 48;
                    // Header byte 48 holds the first directory sector. For example, a value of 1
                    // gives a directory at p_longOffset + 1024.
                    int fileRoot = BitConverter.ToInt32(buffer, intCompoundFileDirectoryFirstSecID);//File Root Offset 48
                    // The directory is read as one contiguous block of cluster size from this
                    // sector; later directory sectors are not followed.
                    long rootDirectorystreamOffset = (fileRoot + 1) * 512;
                    rootDirectorystreamOffset += p_longOffset;

                    //Compound File Directory Entry
                    ParseCompoundFileDirectoryEntry(p_sysStorageReaderInstance, rootDirectorystreamOffset, (int)p_longClusterSize, out intPropertySetOffset, out longCompoundFileDirectoryOffset);

                    // The stream's start sector is mapped the same way. The stream is assumed to
                    // be contiguous and stored in regular sectors.
                    long propertySetOffset = (intPropertySetOffset + 1) * 512;
                    propertySetOffset += p_longOffset;
                    ParsePropertySetStream(p_sysStorageReaderInstance, propertySetOffset, longCompoundFileDirectoryOffset, out p_strFileAuthor, out p_strOfficeApp);
                    // The end is the start plus the FAT-derived size, and it does not depend on
                    // whether the summary stream was found.
                    p_longRawDataEndOffset = p_longOffset + ObtainCompoundFileSize(p_sysStorageReaderInstance, p_longOffset, buffer);
                    result = true;
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }

            return result;
        }

        /// <summary>
        /// Size of a compound file of 512-byte sectors: up to the last sector that its FAT marks as used. The header
        /// holds the number of FAT sectors at byte 44 and the first 109 of their sector numbers from byte 76.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static long ObtainCompoundFileSize(VHDReader p_sysStorageReaderInstance, long p_longOffset, byte[] p_byteHeader)
        {
            // -1 means no used sector was seen, so the result is (−1 + 2) × 512 = 512, the header
            // sector alone.
            long lastUsedSector = -1;
            int fatSectorCount = BitConverter.ToInt32(p_byteHeader, 44);
            // Only the FAT sectors listed in the header itself are followed, which is at most 109.
            for (int index = 0; index < fatSectorCount && index < 109; index++)
            {
                byte[] fatSector = null;
                // Each listed FAT sector number sits in a 4-byte slot starting at byte 76.
                int fatSectorNumber = BitConverter.ToInt32(p_byteHeader, 76 + index * 4);
                // A negative sector number ends the list, as does a failed read.
                if (fatSectorNumber < 0 || !p_sysStorageReaderInstance.GetDataBufferFromDiskOffset(p_longOffset + (fatSectorNumber + 1) * 512L, out fatSector, 512) || fatSector == null)
                    break;
                // Each 512-byte FAT sector holds 128 four-byte entries. Entry e of FAT sector i
                // describes sector i × 128 + e/4, and any value other than 0xFFFFFFFF counts as
                // used.
                for (int entry = 0; entry + 4 <= fatSector.Length; entry += 4)
                    if (BitConverter.ToUInt32(fatSector, entry) != 0xFFFFFFFF)
                        lastUsedSector = index * 128 + entry / 4;
            }
            // One sector is added for the header and one to turn the last index into a count. If
            // the last used sector is 5, the size is 7 × 512 = 3584.
            return (lastUsedSector + 2) * 512;
        }

        /// <summary>
        /// Scans 128-byte directory entries for the summary stream and returns its start sector and
        /// its size (the second out value, despite the name). Both stay 0 if the entry is not
        /// found. The return value is the read result only, and ReadRawOffice97_2003Files ignores
        /// it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ParseCompoundFileDirectoryEntry(VHDReader p_sysStorageReaderInstance, long Offset, int p_intClusterSize, out int p_PropertyStreamOffset, out long p_PropertyStreamLenght)
        {
            p_PropertyStreamLenght = 0;
            p_PropertyStreamOffset = 0;
            bool result = false;
            byte[] buffer = null;
            int ClusterOffset = 0;

            // The entry name is UTF-16 with a 0x0005 first character. Skipping those two bytes,
            // decoding as ASCII and dropping NULs leaves this plain text.
            string propertyStreamName = "SummaryInformation";
            try
            {
                result = p_sysStorageReaderInstance.GetDataBufferFromDiskOffset(Offset, out buffer, p_intClusterSize);
                // The bound comes from the requested cluster size, not the buffer length.
                while ((ClusterOffset + 128) <= p_intClusterSize)
                {
                    {
                        if (m_boolIsStopScan)
                        {
                            break;
                        }     
                        // Only entries whose name begins with the 0x05 0x00 character are
                        // candidates.
                        if (!((buffer[ClusterOffset] == 0x5) && (buffer[ClusterOffset + 1] == 0x0)))
                        {
                            ClusterOffset += 128;
                            continue;
                        }
                        // 38 bytes after the prefix covers 19 UTF-16 characters of the 64-byte
                        // name field.
                        string name = System.Text.Encoding.ASCII.GetString(buffer, ClusterOffset + 2, 38).Replace("\0", "").Trim();
                        if (name.Equals(propertyStreamName))
                        {
                            // The entry's start sector is at byte 116 and its 8-byte size at byte
                            // 120.
                            ClusterOffset += 116;
                            //Get first sector for Property Set Stream
                            p_PropertyStreamOffset = BitConverter.ToInt32(buffer, ClusterOffset);
                            ClusterOffset += 4;
                            p_PropertyStreamLenght = BitConverter.ToInt64(buffer, ClusterOffset);
                            break;
                        }
                        ClusterOffset += 128;
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }
            return result;
        }

        /// <summary>
        /// Reads the first property section of the summary stream and scans its ID/offset pairs.
        /// Property ID 4 fills the author and property ID 0x12 fills the application name, and the
        /// scan stops at 0x12. Lengths outside 1 to MaxSizeForCarving are rejected before reading.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ParsePropertySetStream(VHDReader p_sysStorageReaderInstance, long p_longPropertySetOffset, long p_longPropertyStreamLength, out string p_strAuthor, out string p_strOfficeApp)
        {
            p_strAuthor = string.Empty;
            p_strOfficeApp = string.Empty;
            bool result = false;
            byte[] buffer = null;
            int offset = 0;
            try
            {
                if (p_longPropertyStreamLength <= 0 || p_longPropertyStreamLength > ConfigurationSettings.MaxSizeForCarving)
                    return result;
                // The whole stream is read in one buffer, which requires it to be contiguous on
                // disk.
                result = p_sysStorageReaderInstance.GetDataBufferFromDiskOffset(p_longPropertySetOffset, out buffer, (int)p_longPropertyStreamLength);
                if (!result || buffer == null || buffer.Length < 48)
                    return false;
                // Byte 44 holds the offset of the first section, which follows the 28-byte header
                // and its 16-byte format ID.
                offset += 44;
                int propertySetOffset = BitConverter.ToInt32(buffer, offset);
                if (propertySetOffset < 0 || propertySetOffset > buffer.Length)
                    return false;
                offset = propertySetOffset;
                // The section starts with a 4-byte size and a 4-byte property count; the pairs
                // follow them.
                offset += 8;
                // The second condition keeps both 4-byte fields of a pair inside the buffer.
                while (offset < p_longPropertyStreamLength && offset <= buffer.Length - 8)
                {
                    if (m_boolIsStopScan)
                    {
                        break;
                    }

                    // A pair with ID 0x12 gives the application name; the scan ends there, so
                    // pairs after it are not read.
                    if (buffer[offset] == 0x12 && buffer[offset + 1] == 0x0 && buffer[offset + 2] == 0x0 && buffer[offset + 3] == 0x0)
                    {
                        offset += 4;
                        int propertyOffset = BitConverter.ToInt32(buffer, offset);
                        ReadPropertyValue(ref buffer, propertySetOffset, propertyOffset, out  p_strOfficeApp);
                        offset += 4;
                        break;
                    }

                    // A pair with ID 4 gives the author; the scan continues in case ID 0x12
                    // follows.
                    if (buffer[offset] == 0x4 && buffer[offset + 1] == 0x0 && buffer[offset + 2] == 0x0 && buffer[offset + 3] == 0x0)
                    {
                        offset += 4;
                        int propertyOffset = BitConverter.ToInt32(buffer, offset);
                        ReadPropertyValue(ref buffer, propertySetOffset, propertyOffset, out  p_strAuthor);
                        offset += 4;
                        continue;
                    }
                    // Each pair is 8 bytes; a matched pair has already moved past its own.
                    offset += 8;
                }
                result = true;
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }          
            return result;
        }

        /// <summary>
        /// Reads a length-prefixed ASCII value at section offset + property offset. Callers ignore
        /// the return value and use only Value, which stays empty when the type tag or the bounds
        /// do not fit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadPropertyValue(ref byte[] f_byteDataBuffer, int f_intOffset, int f_intPropertyOffset, out string Value)
        {
            Value = string.Empty;
            bool result = false;
            // Property offsets are relative to the section start, not to the stream.
            int propertyTypeOffset = f_intOffset + f_intPropertyOffset;
            try
            {
                // The 4-byte type tag and the 4-byte length must both fit in the buffer.
                if (propertyTypeOffset < 0 || propertyTypeOffset > f_byteDataBuffer.Length - 8)
                    return result;
                // Only values whose 4-byte type tag is 0x1E are read.
                if (f_byteDataBuffer[propertyTypeOffset] == 0x1E && f_byteDataBuffer[propertyTypeOffset + 1] == 0x0 && f_byteDataBuffer[propertyTypeOffset + 2] == 0x0 && f_byteDataBuffer[propertyTypeOffset + 3] == 0x0)
                {
                    propertyTypeOffset += 4;
                    int intPropertyValue = BitConverter.ToInt32(f_byteDataBuffer, propertyTypeOffset);
                    propertyTypeOffset += 4;
                    // The declared length must fit in the bytes left after the length field.
                    if (intPropertyValue < 0 || intPropertyValue > f_byteDataBuffer.Length - propertyTypeOffset)
                        return result;
                    // The byte count includes any terminating NUL, which the Replace removes.
                    Value = System.Text.Encoding.ASCII.GetString(f_byteDataBuffer, propertyTypeOffset, intPropertyValue).Replace("\0", "").Trim();
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }
            return result;
        }

        /// <summary>
        /// Searches cluster by cluster from p_longOffset for the type's trailer signature.
        /// p_RawDataEndOffset becomes the absolute disk offset of the trailer position reported by
        /// CheckTrailerSignature. It stays -1 and the result is false if no trailer is found within
        /// MaxSizeForCarving bytes or if the stop flag ends the search.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ValidateFileBounds(VHDReader p_sysStorageReaderInstance, long p_longOffset, long p_longClusterSize, int p_intFileTypeID, out long p_RawDataEndOffset, ref HashSet<long> p_hashAllProcessedDiskOffsets)
        {
            p_RawDataEndOffset = -1;

            bool result = false;

            //Number of clusters we read to see if we find the EOF.
            //Use this value to calculate the size of the file.
            int itrCountForEOFClusterSearch = 0;

            byte[] buffer = null;
            int trailerOffsetInCluster = 0;
            long actualstartOffset = p_longOffset;

            try
            {
                // With 4096-byte clusters and a 1 MiB limit, at most 256 clusters are tried.
                while ((itrCountForEOFClusterSearch * p_longClusterSize) < ConfigurationSettings.MaxSizeForCarving)
                {
                    if (m_boolIsStopScan)
                    {
                        break;
                    }
                    // Each scanned cluster offset is recorded in the caller's set, including
                    // clusters searched before a failure.
                    if (p_hashAllProcessedDiskOffsets == null)
                        p_hashAllProcessedDiskOffsets = new HashSet<long>();

                    if (!p_hashAllProcessedDiskOffsets.Contains(p_longOffset))
                    {
                        p_hashAllProcessedDiskOffsets.Add(p_longOffset);
                    }

                    // 21 bytes more, so that a trailer (22 bytes at most) that begins in this cluster is found whole.
                    result = p_sysStorageReaderInstance.GetDataBufferFromDiskOffset(p_longOffset, out buffer, (int)p_longClusterSize + 21);
                    if (result)
                    {
                        // A failed read does not end the search; the next cluster is tried.
                        result = FileTypeSignatures.CheckTrailerSignature(p_intFileTypeID, ref buffer, out trailerOffsetInCluster);
                        if (result)
                        {
                            // If the trailer is found at 100 in the third cluster (counter 2) with
                            // 4096-byte clusters, the end is start + 8192 + 100 = start + 8292.
                            p_RawDataEndOffset = actualstartOffset + ((itrCountForEOFClusterSearch * p_longClusterSize) + trailerOffsetInCluster);
                            break;
                        }   
                    }
                    itrCountForEOFClusterSearch++;
                    p_longOffset += p_longClusterSize;
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }            
            return result;
        }

        /// <summary>
        /// Describes the file as one contiguous run from p_longOffset, with length p_longRawDataEnd
        /// − p_longOffset. This overload takes an absolute end offset. For example, offset
        /// 1,000,000 with end 1,050,000 gives a 50,000-byte run and size.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConvertRawDataClusterToDataRuns(SysFile p_objFileFromRaw, long p_longOffset, long p_longRawDataEnd, long p_longDiskClusterSize, ref HashSet<long> p_hashAllProcessedDiskOffsets)
        {
            bool result = false;

            try
            {
                List<DataRunAttribute> filedataRuns = new List<DataRunAttribute>();
                DataRunAttribute currentDataRun = new DataRunAttribute();                          
                currentDataRun.VCNOffset = p_longOffset;
                currentDataRun.ClusterLength = p_longRawDataEnd - p_longOffset;
                if (filedataRuns == null)
                    filedataRuns = new List<DataRunAttribute>();
                if (filedataRuns != null)
                    filedataRuns.Add(currentDataRun);
                // Size on disk and actual size are set equal because no slack is known for carved
                // data.
                p_objFileFromRaw.SizeOnDisk = p_objFileFromRaw.ActualSize = (p_longRawDataEnd - p_longOffset);
                p_objFileFromRaw.VMReaderStream = filedataRuns;                
                result = true;
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }           
            return result;
        }

        /// <summary>
        /// Length-based overload: p_longRawDataEnd is already a byte count, used directly as the
        /// file size. The run length takes that count only for Music, AVI, WAV and BMP; for WMA and
        /// any other type it stays 0, while the size is still set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConvertRawDataClusterToDataRuns(int p_intFileTypeID, SysFile p_objFileFromRaw, long p_longOffset, long p_longRawDataEnd, long p_longDiskClusterSize, ref HashSet<long> p_hashAllProcessedDiskOffsets)
        {
            bool result = false;
            long durationOfCluster = 0; 
            switch (p_intFileTypeID)
            {
                case (int)FileTypeIDEnum.FileType.Music:
                    durationOfCluster = p_longRawDataEnd;
                    break;              
                case (int)FileTypeIDEnum.FileType.AVI:
                case (int)FileTypeIDEnum.FileType.WAV:
                case (int)FileTypeIDEnum.FileType.BMP:
                    durationOfCluster = p_longRawDataEnd;
                    break;
                case (int)FileTypeIDEnum.FileType.WMA:
                    break;
                     
            }      
            try
            {
                // A single run starting at the carve offset, as in the other overload.
                List<DataRunAttribute> filedataRuns = new List<DataRunAttribute>();
                DataRunAttribute currentDataRun = new DataRunAttribute();
                currentDataRun.VCNOffset = p_longOffset;
                currentDataRun.ClusterLength = durationOfCluster;
                p_objFileFromRaw.SizeOnDisk = p_objFileFromRaw.ActualSize = p_longRawDataEnd;
                if (filedataRuns == null)
                    filedataRuns = new List<DataRunAttribute>();
                if (filedataRuns != null)
                    filedataRuns.Add(currentDataRun);
                p_objFileFromRaw.VMReaderStream = filedataRuns;
                int requiredClusters = (int)(p_longOffset + p_longRawDataEnd) / (int)p_longDiskClusterSize;
                result = true;
            }
            catch (Exception exc)
            {
                ErrorLogger.Error(exc);
            }        
            return result;
        }

        /// <summary>
        /// Returns false when p_longOffset is already recorded as a carved start, and true
        /// otherwise, including on an empty set or an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool CheckDuplication(long p_longOffset)
        {
            bool result = true;
            try
            {
                if (m_ProcessedDiskOffsets != null && m_ProcessedDiskOffsets.Count > 0)
                    if (m_ProcessedDiskOffsets.Contains(p_longOffset))
                        result =  false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error(ex);
            }
            return result;
        }
    }
}

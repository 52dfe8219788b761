namespace PrinoVex.FileSignatures
{
    /// <summary>
    /// MPEG audio frame header tables: bitrates in kbit/s by bitrate index (rows) and by version and layer (columns:
    /// MPEG-1 Layer I, II, III, MPEG-2 Layer I, MPEG-2 Layer II and III); sampling rates in Hz by sampling rate index
    /// (rows) and by the version bit (column 0 MPEG-2, 1 MPEG-1). Index 0 (free) and 15 (bad) give 0.
    /// </summary>
    public static class MP3Encoding
    {
        public static readonly int[,] BitrateEncoding = new int[16, 5]
        {
            { 0, 0, 0, 0, 0 },
            { 32, 32, 32, 32, 8 },
            { 64, 48, 40, 48, 16 },
            { 96, 56, 48, 56, 24 },
            { 128, 64, 56, 64, 32 },
            { 160, 80, 64, 80, 40 },
            { 192, 96, 80, 96, 48 },
            { 224, 112, 96, 112, 56 },
            { 256, 128, 112, 128, 64 },
            { 288, 160, 128, 144, 80 },
            { 320, 192, 160, 160, 96 },
            { 352, 224, 192, 176, 112 },
            { 384, 256, 224, 192, 128 },
            { 416, 320, 256, 224, 144 },
            { 448, 384, 320, 256, 160 },
            { 0, 0, 0, 0, 0 }
        };

        public static readonly int[,] FrequencyEncoding = new int[4, 2]
        {
            { 22050, 44100 },
            { 24000, 48000 },
            { 16000, 32000 },
            { 0, 0 }
        };

        /// <summary>
        /// The BitrateEncoding column of a version bit (1 MPEG-1, 0 MPEG-2) and layer bits (3 Layer I, 2 Layer II,
        /// 1 Layer III).
        /// </summary>
        public static int ObtainColumnIndexForBitrates(byte versionKey, byte layerKey)
        {
            if (versionKey == 1)
                return 3 - layerKey;
            return layerKey == 3 ? 3 : 4;
        }
    }
}

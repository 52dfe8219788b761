namespace PrinoVex.FileSignatures
{
    /// <summary>
    /// MPEG audio frame header tables.
    /// </summary>
    public static class MP3Encoding
    {
        public static int[,] BitrateEncoding = new int[16, 5];
        public static int[,] FrequencyEncoding = new int[4, 4];

        public static int ObtainColumnIndexForBitrates(byte versionKey, byte layerKey)
        {
            return 0;
        }
    }
}

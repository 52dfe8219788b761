namespace PrinoVex.FileSignatures
{
    /// <summary>
    /// Recognises raw files by the signatures at their start and end.
    /// </summary>
    public static class FileTypeSignatures
    {
        public static bool IsRawDataFound(ref byte[] dataBuffer, out int fileTypeID)
        {
            fileTypeID = -1;
            return false;
        }

        public static bool IsMP3SignatureFound(ref byte[] dataBuffer, int offset)
        {
            return false;
        }

        public static bool CheckTrailerSignature(int fileTypeID, ref byte[] dataBuffer, out int trailerOffset)
        {
            trailerOffset = -1;
            return false;
        }
    }
}

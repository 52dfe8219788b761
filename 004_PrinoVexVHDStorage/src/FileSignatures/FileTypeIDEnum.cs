namespace PrinoVex.FileSignatures
{
    public class FileTypeIDEnum
    {
        /// <summary>
        /// Kinds of raw file that carving knows; a member's name is the carved file's extension.
        /// </summary>
        public enum FileType
        {
            OLE,
            OOXML,
            DOC,
            XLS,
            PPT,
            DOCX,
            XLSX,
            PPTX,
            Music,
            WMA,
            AVI,
            WAV,
            BMP
        }
    }
}

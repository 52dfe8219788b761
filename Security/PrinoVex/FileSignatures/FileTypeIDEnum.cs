namespace PrinoVex.FileSignatures
{
    public class FileTypeIDEnum
    {
        /// <summary>
        /// Kinds of raw file that carving knows; a member's name is the carved file's extension. OLE and OOXML are the
        /// containers that carving refines to DOC, XLS, PPT and DOCX, XLSX, PPTX. The values are fixed ids, from 3 up: the
        /// folder of a kind is node -id, and nodes 0, -1 and -2 are the root, orphan and Raw Files folders. NTFSReader
        /// keeps the PDF files (21) it carves, and never gives an unrefined OLE file (3) a folder.
        /// </summary>
        public enum FileType
        {
            OLE = 3,
            DOC = 4,
            XLS = 5,
            PPT = 6,
            OOXML = 7,
            DOCX = 8,
            XLSX = 9,
            PPTX = 10,
            Music = 11,
            WMA = 12,
            AVI = 13,
            WAV = 14,
            BMP = 15,
            JPG = 16,
            PNG = 17,
            GIF = 18,
            PDF = 21
        }
    }
}

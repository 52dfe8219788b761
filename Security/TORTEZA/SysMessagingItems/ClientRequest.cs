/*
 * Defines a fixed set of colon-prefixed string constants that name client request kinds, with no
 * logic of its own.
 */
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Drawing.Design;
using System.Xml.Schema;

namespace TORTEZA.SysMessagingItems {
    /// <summary>
    /// Each value is a compile-time const, so its text is copied into any assembly that reads it,
    /// and changing one means rebuilding those callers.
    /// </summary>
    public class ClientRequest { public const string INDEX = ":INDEX"; public const string RESET = ":ResetVariables"; public const string LOAD_DLL = ":LoadDll"; public const string SEARCH = ":Search"; public const string CREATE = ":CreateInstance"; public const string IS_INSTANTIATED = ":IsSearchObjectInstantiated"; public const string GETLIST_OF_FIELDS = ":GetListOfFieldsForIndexing"; public const string GETLIST_FROM_XML = ":GetDllNameAndCategoryFromXmlFile"; public const string PARAMS = ":PARAMS"; }
}

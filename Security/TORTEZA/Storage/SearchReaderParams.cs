using System;
using System.Collections.Generic;
using TORTEZA.FileSystemItems;

namespace TORTEZA.Storage
{
    /// <summary>
    /// A search: the folders to look in, the text a name must hold, and the range the chosen date must fall in.
    /// </summary>
    public class SearchReaderParams
    {
        public List<object> FoldersToSearch { get; set; }
        public string TextToSearch { get; set; }
        public SearchFilterType FilterType { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }
}

/*
 * Runs searches over every folder of a fresh mbr.vhd scan and compares the file paths raised,
 * checking that names match whatever their case and that date filters apply. Each call opens,
 * scans and searches its own reader, so no case shares state with another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrinoVex.VHDStorage;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;
using Xunit;

namespace Security.Tests
{
    public class SearchTests
    {
        static string[] Search(string text, SearchFilterType filterType, DateTime from, DateTime to)
        {
            using (VHDReader reader = TestImages.Open(TestImages.ImagePath("mbr.vhd")))
            {
                ScanResult scan = ScanResult.Of(reader);
                SearchReaderParams searchParams = new SearchReaderParams();
                searchParams.FoldersToSearch = scan.Folders.Cast<object>().ToList();
                searchParams.TextToSearch = text;
                searchParams.FilterType = filterType;
                searchParams.From = from;
                searchParams.To = to;
                List<string> found = new List<string>();
                // Paths are cut to start at \Partition( so the temporary folder prefix does not
                // matter, and they are sorted so the order of discovery does not matter.
                FileFound onFile = file => found.Add(file.FolderPath.Substring(file.FolderPath.IndexOf(@"\Partition(")));
                reader.eFileFound += onFile;
                reader.Search(searchParams);
                return found.OrderBy(path => path).ToArray();
            }
        }

        [Fact]
        public void SearchFindsNamesHoldingTheTextWhateverTheirCase()
        {
            // "Big" matches both big.bin and BIG.BIN, one for each of the four file systems.
            Assert.Equal(new[] { @"\Partition(exFAT)\docs\nested\big.bin", @"\Partition(FAT16)\DOCS\NESTED\BIG.BIN",
                                 @"\Partition(FAT32)\DOCS\NESTED\BIG.BIN", @"\Partition(NTFS)\docs\nested\big.bin" },
                         Search("Big", SearchFilterType.All, new DateTime(1, 1, 2), DateTime.MaxValue));
        }

        [Theory]
        [InlineData(SearchFilterType.DateCreated)]
        [InlineData(SearchFilterType.DateModified)]
        [InlineData(SearchFilterType.DateAccessed)]
        public void DateFilterKeepsOnlyFilesWhoseDateFallsInTheRange(SearchFilterType filterType)
        {
            // For each kind of date, all four small files fall between 2020 and 2100, and none
            // falls in 2000.
            Assert.Equal(4, Search("small", filterType, new DateTime(2020, 1, 1), new DateTime(2100, 1, 1)).Length);
            Assert.Empty(Search("small", filterType, new DateTime(2000, 1, 1), new DateTime(2001, 1, 1)));
        }

        [Fact]
        public void RangeFromMinValueIsRefused()
        {
            // A range starting at DateTime.MinValue yields no files at all, even with the All
            // filter.
            Assert.Empty(Search("small", SearchFilterType.All, DateTime.MinValue, DateTime.MaxValue));
        }
    }
}

/*
 * Round-trips one file through the DataAccessLayerClass singleton. It creates a database for a
 * fresh reader ID, inserts a file with two data runs, commits, and reads the file row and its run
 * rows back by column index. It then marks the scan complete, reopens the same database so it is
 * reported as existing, and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using StorageDAL;
using TORTEZA.FileSystemItems;
using Xunit;

namespace Security.Tests
{
    public class DataAccessLayerTests
    {
        [Fact]
        public void FileAndItsRunsComeBackAsTheScanSavedThem()
        {
            DataAccessLayerClass dal = DataAccessLayerClass.Instance();
            string readerId = Guid.NewGuid().ToString();
            dal.CreateDataBase(ScanType.Normal, readerId);
            // A new GUID means no database exists yet for this reader ID, so the flag is false
            // after the first creation.
            Assert.False(dal.m_isDataBaseExists);

            SysFile file = new SysFile();
            file.Name = "a.bin";
            file.FolderPath = @"\x\Partition(NTFS)\a.bin";
            file.ActualSize = 5000;
            file.Modified = new DateTime(2020, 1, 2, 3, 4, 5);
            file.FileID = new FileID();
            file.FileID.FileNodeNumber = 42;
            file.FileID.ParentFolderID = new FolderID("R1", "1048576", "5");
            DataRunAttribute first = new DataRunAttribute();
            first.VCNOffset = 8192;
            first.ClusterLength = 4096;
            DataRunAttribute second = new DataRunAttribute();
            second.VCNOffset = 4096;
            second.ClusterLength = 904;
            second.OffsetRealtiveToPreviousOperation = DataRunAttribute.Operation.Down;
            file.VMReaderStream = new List<DataRunAttribute> { first, second };
            dal.Insert(file, null);
            dal.commitTransaction();

            DataRow row = dal.getFileFromDataBase(file.FileID, file.FolderPath).Tables[0].Rows[0];
            // The parent FolderID's three strings come back as typed columns: "R1" in column 7,
            // 1048576L in column 6 and 5L in column 5. Column 14 holds an empty string.
            Assert.Equal(new object[] { 5000L, 42L, 5L, 1048576L, "R1", false, file.Modified, "a.bin", "" },
                         new[] { row[0], row[4], row[5], row[6], row[7], row[9], row[11], row[12], row[14] });
            DataRowCollection runs = dal.getDataRunAttributesFromDataBase((string)row[17]).Tables[0].Rows;
            // Column 7 holds each run's relative-offset operation: 0 for the default on the first
            // run and 1 for Down on the second.
            Assert.Equal(new object[] { 8192L, 4096L, 0, 4096L, 904L, 1 },
                         new[] { runs[0][2], runs[0][4], runs[0][7], runs[1][2], runs[1][4], runs[1][7] });

            dal.InsertIntoFolderItem(DataAccessLayerClass.ScanCompletedFolderItem);
            // The ScanCompletedFolderItem inserted just above is what makes this second
            // CreateDataBase report an existing database.
            dal.CreateDataBase(ScanType.Normal, readerId);
            Assert.True(dal.m_isDataBaseExists);
            dal.Delete(file, null);
            Assert.Empty(dal.getFileFromDataBase(file.FileID, file.FolderPath).Tables[0].Rows);
        }
    }
}

/*
 * Stores a disk scan's partitions, folders, files and file data runs in one SQLite database per
 * reader and scan type, and reads them back as DataSets. One shared instance holds the connection,
 * one lazily begun transaction and a cache of prepared insert commands. Every write goes through
 * Execute, which binds values by position to the @names found in the SQL. Every read goes through
 * Query, which first commits pending writes. CreateDataBase must be called before any insert or
 * query, because they all use the connection it opens.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;
using TORTEZA.FileSystemItems;

namespace StorageDAL
{
    /// <summary>
    /// The scan database: one SQLite file for each reader and scan type, in the system's temporary folder. What a scan
    /// inserts is kept in a transaction until commitTransaction; a scan that ended sends folder item -100 last, and a
    /// database that holds it holds a whole scan.
    /// </summary>
    public class DataAccessLayerClass
    {
        /// <summary>
        /// Written to FolderItem through InsertIntoFolderItem and counted by CreateDataBase to set
        /// m_isDataBaseExists.
        /// </summary>
        public const long ScanCompletedFolderItem = -100;

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running it on a database file that already exists
        /// keeps its rows. Index is quoted because it is an SQL keyword.
        /// </summary>
        const string Schema = @"
CREATE TABLE IF NOT EXISTS Partition (PartitionIdOrOffset INTEGER, ReaderId TEXT, FileSystemType INT, Offset INTEGER,
    TotalSpace INTEGER, BytesPerCluster INTEGER, PartitionLabel TEXT);
CREATE TABLE IF NOT EXISTS Folder (Attributes INT, Created DATETIME, Deleted BOOLEAN, FolderNodeNumber INTEGER,
    ParentFolderID INTEGER, PartitionIdOrOffset INTEGER, ReaderId TEXT, FolderPath TEXT, LastAccess DATETIME,
    Modified DATETIME, Name TEXT, ShortName TEXT, ContainItems BOOLEAN);
CREATE TABLE IF NOT EXISTS File (ActualSize INTEGER, Attributes INT, Created DATETIME, Deleted BOOLEAN,
    FileNodeNumber INTEGER, ParentFolderNodeNumber INTEGER, PartitionIdOrOffset INTEGER, ReaderId TEXT, FolderPath TEXT,
    IsDataResident BOOLEAN, LastAccess DATETIME, Modified DATETIME, Name TEXT, ResidentDataOffset INTEGER,
    ShortName TEXT, SizeOnDisk INTEGER, RecordDiskOffset INTEGER, DataRunsKey TEXT);
CREATE INDEX IF NOT EXISTS FileByParent ON File (ParentFolderNodeNumber, PartitionIdOrOffset);
CREATE INDEX IF NOT EXISTS FileByNode ON File (FileNodeNumber, PartitionIdOrOffset);
CREATE TABLE IF NOT EXISTS DataRun (DataRunsKey TEXT, ""Index"" INTEGER, LogicalVCNOffsetInCluster INTEGER,
    VCNOffset INTEGER, LogicalClusterLength INTEGER, ClusterLength INTEGER, PreviousIndex INTEGER, NextIndex INTEGER,
    Operation INT);
CREATE INDEX IF NOT EXISTS DataRunByKey ON DataRun (DataRunsKey);
CREATE TABLE IF NOT EXISTS FolderItem (FolderNodeNumber INTEGER);";

        /// <summary>
        /// Ends with a space so that callers can append a WHERE clause directly.
        /// </summary>
        const string FileColumns = @"SELECT ActualSize, Attributes, Created, Deleted, FileNodeNumber, ParentFolderNodeNumber,
    PartitionIdOrOffset, ReaderId, FolderPath, IsDataResident, LastAccess, Modified, Name, ResidentDataOffset,
    ShortName, SizeOnDisk, RecordDiskOffset, DataRunsKey FROM File ";

        /// <summary>
        /// Created on first call to Instance; every caller then shares the one connection,
        /// transaction and command cache below.
        /// </summary>
        private static DataAccessLayerClass _instance = null;
        private SqliteConnection _connection = null;
        /// <summary>
        /// Begun by the first Execute and held open across many inserts until commitTransaction
        /// ends it.
        /// </summary>
        private SqliteTransaction _transaction = null;
        /// <summary>
        /// Keyed by exact SQL text and tied to the current connection, so CreateDataBase must
        /// dispose and clear these before replacing it.
        /// </summary>
        private Dictionary<string, SqliteCommand> _commands = new Dictionary<string, SqliteCommand>();

        /// <summary>
        /// True only when the opened file already holds the ScanCompletedFolderItem row, meaning an
        /// earlier scan committed its whole content.
        /// </summary>
        public bool m_isDataBaseExists = false;

        private DataAccessLayerClass()
        {
        }

        public static DataAccessLayerClass Instance()
        {
            if (_instance == null)
                _instance = new DataAccessLayerClass();
            return _instance;
        }

        /// <summary>
        /// Opens the database of this reader and scan type, making it where there is none.
        /// </summary>
        public void CreateDataBase(ScanType scanType, string readerId)
        {
            // Pending rows belong to the old connection and are committed there before it is
            // closed.
            commitTransaction();
            foreach (SqliteCommand command in _commands.Values)
                command.Dispose();
            _commands.Clear();
            if (_connection != null)
                _connection.Dispose();

            // Not the program's Temp folder: carving empties that one.
            string folder = Path.Combine(Path.GetTempPath(), "Security");
            Directory.CreateDirectory(folder);
            string filePath = Path.Combine(folder, readerId + "_" + scanType + ".db");

            _connection = new SqliteConnection("Data Source=" + filePath);
            _connection.Open();
            // Runs inside a transaction that Execute begins here, and that transaction stays open
            // after this call.
            Execute(Schema);
            using (SqliteCommand command = Bind(Command("SELECT COUNT(*) FROM FolderItem WHERE FolderNodeNumber = @node"),
                                                new object[] { ScanCompletedFolderItem }))
                m_isDataBaseExists = Convert.ToInt64(command.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// The transaction argument is not used; writes join the class's own transaction.
        /// </summary>
        public void Insert(PartitionInfo partitionInfo, IDbTransaction transaction)
        {
            if (partitionInfo == null)
                return;
            // PartitionValues returns two values that fill @id and @reader. For example, partition
            // 2048 on reader "R1" binds 2048 and "R1" and then the next five values in order,
            // seven in all.
            Execute("INSERT INTO Partition VALUES (@id, @reader, @type, @offset, @space, @cluster, @label)",
                    PartitionValues(partitionInfo.PartitionID), (int)partitionInfo.FileSystemType, partitionInfo.Offset,
                    partitionInfo.TotalSpace, partitionInfo.BytesPerCluster, partitionInfo.PartitionLabel);
        }

        public void Insert(SysFolder folder, IDbTransaction transaction)
        {
            Execute("INSERT INTO Folder VALUES (@attributes, @created, @deleted, @node, @parent, @partition, @reader, @path, " +
                    "@accessed, @modified, @name, @short, @containItems)",
                    folder.Attributes, folder.Created, folder.Deleted, folder.FolderID.FolderNodeNumber, folder.ParentFolderID,
                    PartitionValues(folder.FolderID.PartitionID), folder.FolderPath, folder.LastAccess, folder.Modified,
                    folder.Name, folder.ShortName ?? string.Empty, folder.ContainItems);
        }

        public void Insert(SysFile file, IDbTransaction transaction)
        {
            string dataRunsKey = null;
            // Data runs are stored only when the file is not resident and its VMReaderStream holds
            // a list of runs. Otherwise DataRunsKey stays null and is stored as NULL.
            List<DataRunAttribute> dataRuns = file.VMReaderStream as List<DataRunAttribute>;
            if (!file.IsDataResident && dataRuns != null)
            {
                // A new key for each file links its DataRun rows to its File row, and
                // getDataRunAttributesFromDataBase reads the runs back by this key.
                dataRunsKey = Guid.NewGuid().ToString();
                foreach (DataRunAttribute dataRun in dataRuns)
                    Execute("INSERT INTO DataRun VALUES (@key, @index, @logicalOffset, @offset, @logicalLength, @length, " +
                            "@previous, @next, @operation)",
                            dataRunsKey, dataRun.Index, dataRun.LogicalVCNOffsetInCluster, dataRun.VCNOffset,
                            dataRun.LogicalClusterLength, dataRun.ClusterLength, dataRun.PreviousIndex, dataRun.NextIndex,
                            (int)dataRun.OffsetRealtiveToPreviousOperation);
            }
            // For a resident file, ResidentDataOffset is VMReaderStream converted to a long.
            // RecordDiskOffset is ReaderStream converted the same way. A stream that is not
            // IConvertible becomes NULL.
            Execute("INSERT INTO File VALUES (@size, @attributes, @created, @deleted, @node, @parent, @partition, @reader, " +
                    "@path, @resident, @accessed, @modified, @name, @dataOffset, @short, @sizeOnDisk, @recordOffset, @key)",
                    file.ActualSize, file.Attributes, file.Created, file.Deleted, file.FileID.FileNodeNumber,
                    file.FileID.ParentFolderID.FolderNodeNumber, PartitionValues(file.FileID.ParentFolderID.PartitionID),
                    file.FolderPath, file.IsDataResident, file.LastAccess, file.Modified, file.Name,
                    file.IsDataResident ? ToInt64(file.VMReaderStream) : null, file.ShortName ?? string.Empty, file.SizeOnDisk,
                    ToInt64(file.ReaderStream), dataRunsKey);
        }

        public void Delete(SysFile file, IDbTransaction transaction)
        {
            // Both statements share this match and the same four values in the same order. The
            // DataRun rows go first, because their subquery finds the keys through the File rows
            // that the second statement removes.
            const string match = " FROM File WHERE FileNodeNumber = @node AND ParentFolderNodeNumber = @parent AND " +
                                 "PartitionIdOrOffset = @partition AND FolderPath = @path";
            object[] values = { file.FileID.FileNodeNumber, file.FileID.ParentFolderID.FolderNodeNumber,
                                file.FileID.ParentFolderID.PartitionID.PartitionIdOrOffset, file.FolderPath };
            Execute("DELETE FROM DataRun WHERE DataRunsKey IN (SELECT DataRunsKey" + match + ")", values);
            Execute("DELETE" + match, values);
        }

        /// <summary>
        /// Marks a folder as holding items.
        /// </summary>
        public void InsertIntoFolderItem(long folderNodeNumber)
        {
            // Called with ScanCompletedFolderItem at the end of a scan, this makes the scan's rows
            // and the marker commit together.
            Execute("INSERT INTO FolderItem VALUES (@node)", folderNodeNumber);
            Execute("UPDATE Folder SET ContainItems = 1 WHERE FolderNodeNumber = @node", folderNodeNumber);
            // Commits at once, so each marked folder, and the final marker, reaches the file even
            // if later work fails.
            commitTransaction();
        }

        public void commitTransaction()
        {
            if (_transaction != null)
            {
                _transaction.Commit();
                _transaction.Dispose();
                _transaction = null;
            }
        }

        public DataSet getFolderFilesFromDataBase(FolderID folderID, string folderPath, string partitionIdOrOffset)
        {
            // The partition string must parse as a long, or long.Parse throws. Ordering by rowid
            // returns the files in the order they were inserted.
            return Query(FileColumns + "WHERE ParentFolderNodeNumber = @parent AND PartitionIdOrOffset = @partition AND " +
                         "ReaderId = @reader ORDER BY rowid",
                         folderID.FolderNodeNumber, long.Parse(partitionIdOrOffset), folderID.PartitionID.ReaderId);
        }

        public DataSet getFileFromDataBase(FileID fileID, string folderPath)
        {
            return Query(FileColumns + "WHERE FileNodeNumber = @node AND ParentFolderNodeNumber = @parent AND " +
                         "PartitionIdOrOffset = @partition AND ReaderId = @reader AND FolderPath = @path",
                         fileID.FileNodeNumber, fileID.ParentFolderID.FolderNodeNumber,
                         fileID.ParentFolderID.PartitionID.PartitionIdOrOffset, fileID.ParentFolderID.PartitionID.ReaderId,
                         folderPath);
        }

        public DataSet getDataRunAttributesFromDataBase(string dataRunsKey)
        {
            // Ordered by rowid, the runs come back in the order Insert(SysFile) wrote them from
            // the list.
            return Query("SELECT \"Index\", LogicalVCNOffsetInCluster, VCNOffset, LogicalClusterLength, ClusterLength, " +
                         "PreviousIndex, NextIndex, Operation FROM DataRun WHERE DataRunsKey = @key ORDER BY rowid", dataRunsKey);
        }

        public DataSet getAllFoldersFromDatabase()
        {
            return Query("SELECT Attributes, Created, Deleted, FolderNodeNumber, ParentFolderID, PartitionIdOrOffset, " +
                         "ReaderId, FolderPath, LastAccess, Modified, Name, ShortName, ContainItems FROM Folder ORDER BY rowid");
        }

        private static object[] PartitionValues(PartitionId partitionId)
        {
            return new object[] { partitionId.PartitionIdOrOffset, partitionId.ReaderId };
        }

        /// <summary>
        /// An int 512 becomes 512L. A non-convertible object or null becomes null, which Bind
        /// stores as DBNull.
        /// </summary>
        private static object ToInt64(object value)
        {
            return value is IConvertible ? (object)Convert.ToInt64(value) : null;
        }

        private SqliteCommand Command(string sql)
        {
            SqliteCommand command = _connection.CreateCommand();
            command.CommandText = sql;
            // One parameter is added for each @name, in the order it appears in the text. Bind
            // fills these by position, not by name.
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(sql, @"@\w+"))
                command.Parameters.Add(new SqliteParameter(match.Value));
            return command;
        }

        /// <summary>
        /// Runs sql inside the open transaction, giving each @parameter in turn the next value; an array among the values
        /// gives its items in turn. The command is kept for the next time.
        /// </summary>
        private void Execute(string sql, params object[] values)
        {
            // Begun lazily, so a run of inserts shares one transaction until something commits it.
            if (_transaction == null)
                _transaction = _connection.BeginTransaction();
            SqliteCommand command;
            if (!_commands.TryGetValue(sql, out command))
                _commands[sql] = command = Command(sql);
            // Set on every call because a cached command may have last run under a transaction
            // that has since been committed and disposed.
            command.Transaction = _transaction;
            Bind(command, values).ExecuteNonQuery();
        }

        private DataSet Query(string sql, params object[] values)
        {
            // Committing first writes pending inserts to the file before the read. The query
            // command is not cached and is disposed after the fill.
            commitTransaction();
            DataSet dataSet = new DataSet();
            using (SqliteCommand command = Bind(Command(sql), values))
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(command))
                adapter.Fill(dataSet);
            return dataSet;
        }

        private static SqliteCommand Bind(SqliteCommand command, object[] values)
        {
            List<object> flat = new List<object>();
            // Only one level of object[] is flattened, which is how PartitionValues contributes
            // two parameters from one argument.
            foreach (object value in values)
            {
                object[] items = value as object[];
                if (items != null)
                    flat.AddRange(items);
                else
                    flat.Add(value);
            }
            // The flattened values must line up one-to-one with the parameters Command created.
            // Nulls become DBNull.Value so that SQLite stores NULL.
            for (int index = 0; index < flat.Count; index++)
                command.Parameters[index].Value = flat[index] ?? DBNull.Value;
            return command;
        }
    }
}

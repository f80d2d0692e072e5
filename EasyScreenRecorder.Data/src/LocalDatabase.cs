using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace EasyScreenRecorder.Data
{
    /// <summary>
    /// Embedded SQLite database (System.Data.SQLite) used as the local store
    /// of the program:
    ///
    ///   - JSON key/value store:
    ///     - Get / Set / Delete : strongly typed, values stored as JSON text
    ///   - Document collections:
    ///     - GetCollection&lt;T&gt; returns a typed LocalCollection&lt;T&gt;
    ///   - Raw JSON-document API:
    ///     - ReadRows / ReplaceRows / UpsertRow / UpsertRows / DeleteRows / DeleteAllRows
    ///
    /// The shared database file lives in ServiceProvider.SettingsDir and is
    /// kept open on a single connection. Every operation is serialized with a
    /// lock. If the file cannot be opened at all, the database falls back to
    /// an in-memory database so the program keeps running.
    /// </summary>
    public sealed class LocalDatabase : IDisposable
    {
        #region static singleton

        /// <summary>File name of the local database next to the settings.</summary>
        public const string DefaultFileName = "data.db";

        /// <summary>SQLite data source that keeps the database in memory only.</summary>
        public const string InMemoryPath = ":memory:";

        private const string KvTable = "kv";
        private const string CollectionPrefix = "col_";

        private static readonly object DefaultSync = new object();
        private static LocalDatabase _default;

        /// <summary>JSON settings used for every stored value and document.</summary>
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = new List<JsonConverter> { new StringEnumConverter() }
        };

        /// <summary>Shared process-wide local database (lazily opened on first use).</summary>
        public static LocalDatabase Default
        {
            get
            {
                lock (DefaultSync)
                {
                    string Path;
                    try
                    {
                        // Any failure to resolve the settings directory falls back to ":memory:"
                        // instead of throwing, so Default always returns an instance.
                        Path = System.IO.Path.Combine(ServiceProvider.SettingsDir, DefaultFileName);
                    }
                    catch (Exception Ex)
                    {
                        Trace.TraceError("LocalDatabase: cannot resolve settings directory, using in-memory database. " + Ex);
                        Path = InMemoryPath;
                    }
                    // The instance is rebuilt when the resolved path changes (compared
                    // case-insensitively), when it was never opened, or when it was disposed.
                    // Callers that held the previous instance then see it disposed.
                    if (_default == null || _default.IsDisposed || !string.Equals(_default.RequestedPath, Path, StringComparison.OrdinalIgnoreCase))
                    {
                        // The new database is opened before the old one is disposed, so _default
                        // never refers to a disposed instance while the lock is held.
                        LocalDatabase Old = _default;
                        _default = new LocalDatabase(Path);
                        Old?.Dispose();
                    }
                    return _default;
                }
            }
        }

        /// <summary>
        /// Closes the shared database connection (if it was ever opened) and
        /// resets the singleton, releasing the SQLite file handle.
        /// </summary>
        public static void DisposeDefault()
        {
            lock (DefaultSync)
            {
                _default?.Dispose();
                _default = null;
            }
        }

        /// <summary>Opens a local database at the given path.</summary>
        public static LocalDatabase Open(string Path) => new LocalDatabase(Path);

        #endregion

        #region fields

        private readonly object _sync = new object();
        private readonly HashSet<string> _knownTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private SQLiteConnection _connection;

        #endregion

        #region construction / lifetime

        /// <summary>
        /// Opens (and, if missing, creates) the database file.
        /// Falls back to an in-memory database when the file cannot be opened
        /// even after recovering from a corrupt/locked file, so the app never
        /// fails to start because of its local database.
        /// </summary>
        /// <param name="Path">Database file path. An empty path or ":memory:" opens an in-memory database.</param>
        public LocalDatabase(string Path)
        {
            // Null, empty and whitespace-only paths all map to ":memory:". RequestedPath therefore
            // never holds a blank path, and the Default comparison stays stable.
            RequestedPath = string.IsNullOrWhiteSpace(Path) ? InMemoryPath : Path;
            OpenResilient();
        }

        /// <summary>Path the database file is opened at (possibly ":memory:").</summary>
        public string RequestedPath { get; }

        /// <summary>Effective data source (the file name, or ":memory:" when opening failed).</summary>
        public string Path { get; private set; }

        /// <summary>True when the database only lives in memory (no file on disk).</summary>
        public bool IsInMemory => Path == InMemoryPath;

        /// <summary>True once the database has been disposed.</summary>
        public bool IsDisposed { get; private set; }

        private void OpenResilient()
        {
            // An in-memory request skips every file step: there is no directory to create, no
            // quick_check to run and nothing to quarantine.
            if (RequestedPath == InMemoryPath)
            {
                OpenMemory();
                return;
            }

            Exception Last = null;
            try
            {
                OpenFile(RequestedPath);
                return;
            }
            catch (Exception Ex)
            {
                Last = Ex;
                Trace.TraceError("LocalDatabase: failed to open '" + RequestedPath + "': " + Ex);
            }

            // A corrupt file (SQLite error 11), an unsupported format (24) or a
            // file that is not a database at all (26) is moved aside and
            // recreated; any other failure is retried once. When that fails
            // too, fall back to an in-memory database so the app keeps running.
            CloseConnection();
            // Only the first failure decides between quarantine and a plain retry. A locked or
            // busy file is retried in place and never moved.
            bool Corrupt = IsUnusableFile(Last);
            try
            {
                if (Corrupt)
                {
                    QuarantineFile(RequestedPath);
                }
                OpenFile(RequestedPath);
                Trace.TraceWarning("LocalDatabase: " + (Corrupt ? "recreated" : "reopened") + " '" + RequestedPath + "'.");
            }
            catch (Exception Ex)
            {
                Trace.TraceError("LocalDatabase: failed to " + (Corrupt ? "recreate" : "reopen") + " '" + RequestedPath + "', falling back to in-memory database: " + Ex);
                CloseConnection();
                // OpenMemory is always reached on this path, so the constructor never throws
                // because of the file.
                OpenMemory();
            }
        }

        /// <summary>Opens the database file, validates it and makes sure the key/value table exists.</summary>
        private void OpenFile(string FilePath)
        {
            // GetFullPath turns a bare file name into a full path, so GetDirectoryName yields the
            // working directory rather than an empty string.
            string Directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FilePath));
            if (!string.IsNullOrEmpty(Directory))
            {
                System.IO.Directory.CreateDirectory(Directory);
            }

            // Pooling is off so that disposing the connection releases the file handle
            // immediately. QuarantineFile relies on this to move the file.
            SQLiteConnectionStringBuilder Builder = new SQLiteConnectionStringBuilder
            {
                DataSource = FilePath,
                Version = 3,
                JournalMode = SQLiteJournalModeEnum.Wal,
                SyncMode = SynchronizationModes.Full,
                ForeignKeys = true,
                BusyTimeout = 5000,
                FailIfMissing = false,
                Pooling = false
            };
            OpenConnection(Builder.ConnectionString);

            // quick_check(1) stops at the first problem found. Any result other than "ok" is
            // treated as corruption (code 11), so OpenResilient quarantines the file.
            string Check = Convert.ToString(ExecuteScalarRaw("PRAGMA quick_check(1);"));
            if (!string.Equals(Check, "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new SQLiteException(SQLiteErrorCode.Corrupt, "quick_check returned '" + Check + "'");
            }

            EnsureKvTable();
            // Path is set only after every check has passed, so a failed open never leaves Path
            // pointing at the unusable file.
            Path = FilePath;
        }

        /// <summary>Opens an in-memory database (last resort fallback).</summary>
        private void OpenMemory()
        {
            // If even the in-memory open fails, _connection stays null. Later calls then fail in
            // Execute with InvalidOperationException, and the key/value methods return their
            // default results.
            try
            {
                SQLiteConnectionStringBuilder Builder = new SQLiteConnectionStringBuilder
                {
                    DataSource = InMemoryPath,
                    Version = 3,
                    ForeignKeys = true
                };
                OpenConnection(Builder.ConnectionString);
                EnsureKvTable();
            }
            catch (Exception Ex)
            {
                Trace.TraceError("LocalDatabase: failed to open in-memory database: " + Ex);
                CloseConnection();
            }
            // Path becomes ":memory:" even when the in-memory open failed, so IsInMemory is true
            // in both cases.
            Path = InMemoryPath;
        }

        private void OpenConnection(string ConnectionString)
        {
            // The cache of known tables belongs to one connection. It is cleared on every open
            // because a new or recreated file has none of those tables.
            _knownTables.Clear();
            _connection = new SQLiteConnection(ConnectionString);
            _connection.Open();
        }

        /// <summary>Executes a scalar command outside the shared lock (used while opening).</summary>
        private object ExecuteScalarRaw(string Sql)
        {
            using (SQLiteCommand Command = _connection.CreateCommand())
            {
                Command.CommandText = Sql;
                return Command.ExecuteScalar();
            }
        }

        private void EnsureKvTable()
        {
            using (SQLiteCommand Command = _connection.CreateCommand())
            {
                Command.CommandText = "CREATE TABLE IF NOT EXISTS " + KvTable + " (key TEXT PRIMARY KEY, value TEXT NOT NULL, updated_at INTEGER NOT NULL);";
                Command.ExecuteNonQuery();
                _knownTables.Add(KvTable);
            }
        }

        /// <summary>
        /// Errors while closing are logged and swallowed, because this is called on recovery paths
        /// where the original error matters more.
        /// </summary>
        private void CloseConnection()
        {
            try
            {
                _connection?.Dispose();
            }
            catch (Exception Ex)
            {
                Trace.TraceWarning("LocalDatabase: error closing connection: " + Ex.Message);
            }
            _connection = null;
            _knownTables.Clear();
        }

        /// <summary>SQLite error codes that mean the file itself cannot be used.</summary>
        private static bool IsUnusableFile(Exception E)
        {
            if (E is SQLiteException SqliteError)
            {
                // The mask strips extended result codes. For example, an extended corrupt code
                // reduces to Corrupt (11) and still counts as an unusable file.
                switch (SqliteError.ResultCode & SQLiteErrorCode.NonExtendedMask)
                {
                    case SQLiteErrorCode.Corrupt:      // 11 - malformed image
                    case SQLiteErrorCode.Format:       // 24 - unsupported database format
                    case SQLiteErrorCode.NotADb:       // 26 - file is not a database
                        return true;
                }
            }
            return false;
        }

        /// <summary>Moves an unusable database file (and its journal files) aside so a fresh database can be created.</summary>
        private static void QuarantineFile(string FilePath)
        {
            // Clearing pools and running finalizers releases any handles still held on the file;
            // otherwise File.Move can fail with a sharing violation.
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The timestamp is local time at one-second resolution. Two quarantines within the
            // same second make File.Move throw because the target exists, and the caller then
            // falls back to memory.
            string Stamp = string.Format(".corrupt-{0:yyyyMMdd-HHmmss}", DateTime.Now);
            // The main file comes first in this list, so it is moved before its side files.
            foreach (string Suffix in new[] { "", "-wal", "-shm", "-journal" })
            {
                string Source = FilePath + Suffix;
                if (!File.Exists(Source))
                {
                    continue;
                }
                if (Suffix == "")
                {
                    string Target = FilePath + Stamp;
                    // A failure here is not caught. It reaches OpenResilient, which then falls
                    // back to memory.
                    File.Move(Source, Target);
                    Trace.TraceWarning("LocalDatabase: moved unreadable database to '" + Target + "'.");
                }
                else
                {
                    // Journal/WAL files are useless without the database that owns them.
                    try
                    {
                        File.Move(Source, FilePath + Stamp + Suffix);
                    }
                    catch
                    {
                        // Side files are deleted when they cannot be moved, so a stale WAL is
                        // never replayed against the fresh database. A failing delete propagates.
                        File.Delete(Source);
                    }
                }
            }
        }

        #endregion

        #region low level helpers

        /// <summary>
        /// This is UTC Unix time in milliseconds. For example, 2 s after the epoch is stored as
        /// 2000. It is used for every created_at and updated_at column.
        /// </summary>
        internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>Runs <paramref name="Work"/> on the shared connection while holding the lock.</summary>
        internal TResult Execute<TResult>(Func<SQLiteConnection, TResult> Work)
        {
            // All access goes through one lock because a single non-pooled connection is shared by
            // all callers. Work must not call back into Execute on another thread, or it
            // deadlocks.
            lock (_sync)
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(nameof(LocalDatabase));
                }
                SQLiteConnection Connection = _connection;
                if (Connection == null)
                {
                    throw new InvalidOperationException("LocalDatabase: no open connection.");
                }
                return Work(Connection);
            }
        }

        /// <summary>
        /// The caller owns the returned command and must dispose it.
        /// </summary>
        internal static SQLiteCommand Command(SQLiteConnection Connection, string Sql, SQLiteTransaction Transaction = null)
        {
            SQLiteCommand Command = Connection.CreateCommand();
            Command.CommandText = Sql;
            Command.Transaction = Transaction;
            return Command;
        }

        /// <summary>
        /// Name of the table that backs a document collection: "col_" followed
        /// by the trimmed, lower-cased collection name in which every character
        /// other than a-z, 0-9 and '_' is replaced by '_'.
        /// </summary>
        public static string GetCollectionTableName(string CollectionName)
        {
            if (string.IsNullOrWhiteSpace(CollectionName))
            {
                throw new ArgumentException("Collection name is required.", nameof(CollectionName));
            }
            // Collection names are folded into a restricted identifier. For example, "My Clips!"
            // becomes "col_my_clips_". Distinct names can map to the same table, such as "a-b" and
            // "a b".
            StringBuilder SbName = new StringBuilder(CollectionPrefix);
            string Lower = CollectionName.Trim().ToLowerInvariant();
            for (int i = 0; i < Lower.Length; i++)
            {
                char C = Lower[i];
                SbName.Append((C >= 'a' && C <= 'z') || (C >= '0' && C <= '9') || C == '_' ? C : '_');
            }
            return SbName.ToString();
        }

        /// <summary>
        /// Makes sure the table that backs a document collection exists
        /// (id/data/created_at/updated_at). Caller must hold the database lock
        /// (runs inside Execute).
        /// </summary>
        internal string EnsureCollectionTable(SQLiteConnection Connection, string CollectionName)
        {
            string Table = GetCollectionTableName(CollectionName);
            // The cache only skips repeated CREATE statements. It is safe to lose, because CREATE
            // TABLE IF NOT EXISTS is idempotent.
            if (_knownTables.Contains(Table))
            {
                return Table;
            }
            // AUTOINCREMENT keeps SQLite from reusing the ids of deleted rows. After a delete-all,
            // new ids keep increasing rather than restarting at 1.
            using (SQLiteCommand Command = LocalDatabase.Command(Connection, "CREATE TABLE IF NOT EXISTS \"" + Table + "\" (id INTEGER PRIMARY KEY AUTOINCREMENT, data TEXT NOT NULL, created_at INTEGER NOT NULL, updated_at INTEGER NOT NULL);"))
            {
                Command.ExecuteNonQuery();
            }
            _knownTables.Add(Table);
            return Table;
        }

        #endregion

        #region JSON key/value store

        /// <summary>Returns the raw JSON text stored under <paramref name="Key"/>, or null when absent.</summary>
        public string GetJson(string Key)
        {
            // A null key reads as absent, not as an error.
            if (Key == null)
            {
                return null;
            }
            // Read failures are logged and reported as absent. Get then returns its default
            // instead of throwing.
            try
            {
                return Execute(C =>
                {
                    using (SQLiteCommand Command = LocalDatabase.Command(C, "SELECT value FROM " + KvTable + " WHERE key = @key;"))
                    {
                        Command.Parameters.AddWithValue("@key", Key);
                        return Command.ExecuteScalar() as string;
                    }
                });
            }
            catch (Exception Ex)
            {
                Trace.TraceError("LocalDatabase.GetJson('" + Key + "') failed: " + Ex.Message);
                return null;
            }
        }

        /// <summary>Stores raw JSON text under <paramref name="Key"/>. Returns whether the write succeeded.</summary>
        public bool TrySetJson(string Key, string Json)
        {
            if (Key == null)
            {
                return false;
            }
            if (Json == null)
            {
                // Storing null means deleting. The result is therefore whether a previous value
                // existed, not whether a write happened.
                return Delete(Key);
            }
            try
            {
                return Execute(C =>
                {
                    // INSERT OR REPLACE overwrites an existing key and refreshes updated_at.
                    using (SQLiteCommand Command = LocalDatabase.Command(C, "INSERT OR REPLACE INTO " + KvTable + " (key, value, updated_at) VALUES (@key, @value, @now);"))
                    {
                        Command.Parameters.AddWithValue("@key", Key);
                        Command.Parameters.AddWithValue("@value", Json);
                        Command.Parameters.AddWithValue("@now", Now());
                        return Command.ExecuteNonQuery() > 0;
                    }
                });
            }
            catch (Exception Ex)
            {
                Trace.TraceError("LocalDatabase.SetJson('" + Key + "') failed: " + Ex.Message);
                return false;
            }
        }

        /// <summary>Stores raw JSON text under <paramref name="Key"/> (same as TrySetJson, return value ignored).</summary>
        public void SetJson(string Key, string Json) => TrySetJson(Key, Json);

        /// <summary>Returns the value stored under <paramref name="Key"/>, or <paramref name="DefaultValue"/> when absent or unreadable.</summary>
        public T Get<T>(string Key, T DefaultValue = default)
        {
            string Json = GetJson(Key);
            if (Json == null)
            {
                return DefaultValue;
            }
            try
            {
                // Stored "null" JSON deserializes to null or default(T), not to DefaultValue.
                return JsonConvert.DeserializeObject<T>(Json, JsonSettings);
            }
            catch (Exception Ex)
            {
                Trace.TraceError("LocalDatabase.Get<" + typeof(T).Name + ">('" + Key + "') failed: " + Ex.Message);
                return DefaultValue;
            }
        }

        /// <summary>Stores <paramref name="Value"/> as JSON under <paramref name="Key"/>, overwriting any previous value.</summary>
        public void Set<T>(string Key, T Value)
        {
            string Json;
            try
            {
                // NullValueHandling.Ignore drops null members, but a null Value itself serializes
                // to "null" and is stored rather than deleted.
                Json = JsonConvert.SerializeObject(Value, JsonSettings);
            }
            catch (Exception Ex)
            {
                Trace.TraceError("LocalDatabase.Set<" + typeof(T).Name + ">('" + Key + "') serialization failed: " + Ex.Message);
                return;
            }
            TrySetJson(Key, Json);
        }

        /// <summary>Removes the setting <paramref name="Key"/>. Returns whether such a setting existed.</summary>
        public bool Delete(string Key)
        {
            if (Key == null)
            {
                return false;
            }
            try
            {
                return Execute(C =>
                {
                    using (SQLiteCommand Command = LocalDatabase.Command(C, "DELETE FROM " + KvTable + " WHERE key = @key;"))
                    {
                        Command.Parameters.AddWithValue("@key", Key);
                        return Command.ExecuteNonQuery() > 0;
                    }
                });
            }
            catch (Exception Ex)
            {
                Trace.TraceError("LocalDatabase.Delete('" + Key + "') failed: " + Ex.Message);
                return false;
            }
        }

        #endregion

        #region document collections

        /// <summary>Returns a typed document collection backed by its own table.</summary>
        public LocalCollection<T> GetCollection<T>(string Name) where T : class, new()
        {
            // The name is checked here so an empty name throws at creation. Every later call
            // re-derives the table name from Name.
            GetCollectionTableName(Name); // validate the name eagerly
            return new LocalCollection<T>(this, Name);
        }

        /// <summary>All rows of <paramref name="Collection"/> as (id, json) pairs ordered by id.</summary>
        public IReadOnlyList<(long Id, string Json)> ReadRows(string Collection) => Execute(C =>
        {
            string Table = EnsureCollectionTable(C, Collection);
            List<(long, string)> Rows = new List<(long, string)>();
            using (SQLiteCommand Command = LocalDatabase.Command(C, "SELECT id, data FROM \"" + Table + "\" ORDER BY id;"))
            using (SQLiteDataReader Reader = Command.ExecuteReader())
            {
                while (Reader.Read())
                {
                    Rows.Add((Reader.GetInt64(0), Reader.GetString(1)));
                }
                return Rows;
            }
        });

        /// <summary>Replaces all rows of <paramref name="Collection"/> with the given JSON documents (ids are re-assigned).</summary>
        public void ReplaceRows(string Collection, IEnumerable<string> JsonRows)
        {
            // Null input is treated as empty, so ReplaceRows(x, null) clears the collection. Null
            // elements are skipped.
            List<string> Rows = (JsonRows ?? Enumerable.Empty<string>()).Where(M => M != null).ToList();
            Execute(C =>
            {
                string Table = EnsureCollectionTable(C, Collection);
                // Delete and insert share one transaction, so a failure leaves the old rows
                // untouched.
                using (SQLiteTransaction Transaction = C.BeginTransaction())
                {
                    using (SQLiteCommand Command = LocalDatabase.Command(C, "DELETE FROM \"" + Table + "\";", Transaction))
                    {
                        Command.ExecuteNonQuery();
                    }
                    if (Rows.Count > 0)
                    {
                        // One timestamp is used for the whole batch, so all replaced rows share
                        // created_at and updated_at.
                        long Now = LocalDatabase.Now();
                        using (SQLiteCommand Command = LocalDatabase.Command(C, "INSERT INTO \"" + Table + "\" (data, created_at, updated_at) VALUES (@data, @now, @now);", Transaction))
                        {
                            // The command is prepared once and only the parameter value changes
                            // per row.
                            SQLiteParameter Data = Command.Parameters.Add("@data", DbType.String);
                            Command.Parameters.AddWithValue("@now", Now);
                            foreach (string Json in Rows)
                            {
                                Data.Value = Json;
                                Command.ExecuteNonQuery();
                            }
                        }
                    }
                    Transaction.Commit();
                    return 0;
                }
            });
        }

        /// <summary>Stores (insert-or-replace) one JSON document with an explicit id (used for unique lookups).</summary>
        public void UpsertRow(string Collection, long Id, string Json)
        {
            if (Json == null)
            {
                throw new ArgumentNullException(nameof(Json));
            }
            Execute(C =>
            {
                string Table = EnsureCollectionTable(C, Collection);
                long Now = LocalDatabase.Now();
                // REPLACE deletes any existing row with this id first. created_at is therefore
                // reset to now, not kept.
                using (SQLiteCommand Command = LocalDatabase.Command(C, "INSERT OR REPLACE INTO \"" + Table + "\" (id, data, created_at, updated_at) VALUES (@id, @data, @now, @now);"))
                {
                    Command.Parameters.AddWithValue("@id", Id);
                    Command.Parameters.AddWithValue("@data", Json);
                    Command.Parameters.AddWithValue("@now", Now);
                    return Command.ExecuteNonQuery();
                }
            });
        }

        /// <summary>Batch-stores (insert-or-replace by id) multiple JSON documents inside one transaction.</summary>
        public void UpsertRows(string Collection, IEnumerable<(long Id, string Json)> Rows)
        {
            // Rows with null JSON are dropped silently, unlike UpsertRow, which throws on null.
            List<(long Id, string Json)> Batch = (Rows ?? Enumerable.Empty<(long, string)>()).Where(M => M.Json != null).ToList();
            if (Batch.Count == 0)
            {
                return;
            }
            Execute(C =>
            {
                string Table = EnsureCollectionTable(C, Collection);
                using (SQLiteTransaction Transaction = C.BeginTransaction())
                {
                    using (SQLiteCommand Command = LocalDatabase.Command(C, "INSERT OR REPLACE INTO \"" + Table + "\" (id, data, created_at, updated_at) VALUES (@id, @data, @now, @now);", Transaction))
                    {
                        SQLiteParameter Id = Command.Parameters.Add("@id", DbType.Int64);
                        SQLiteParameter Data = Command.Parameters.Add("@data", DbType.String);
                        Command.Parameters.AddWithValue("@now", LocalDatabase.Now());
                        foreach ((long RowId, string Json) in Batch)
                        {
                            Id.Value = RowId;
                            Data.Value = Json;
                            Command.ExecuteNonQuery();
                        }
                    }
                    Transaction.Commit();
                    return 0;
                }
            });
        }

        /// <summary>Deletes the rows with the given ids (batch). Returns the number of rows removed.</summary>
        public int DeleteRows(string Collection, IEnumerable<long> Ids)
        {
            // Duplicate ids are removed first, so Affected counts each row once. For example, ids
            // {3,3,5} delete at most 2 rows.
            List<long> Batch = (Ids ?? Enumerable.Empty<long>()).Distinct().ToList();
            if (Batch.Count == 0)
            {
                return 0;
            }
            return Execute(C =>
            {
                string Table = EnsureCollectionTable(C, Collection);
                int Affected = 0;
                using (SQLiteTransaction Transaction = C.BeginTransaction())
                {
                    using (SQLiteCommand Command = LocalDatabase.Command(C, "DELETE FROM \"" + Table + "\" WHERE id = @id;", Transaction))
                    {
                        SQLiteParameter Id = Command.Parameters.Add("@id", DbType.Int64);
                        foreach (long RowId in Batch)
                        {
                            Id.Value = RowId;
                            Affected += Command.ExecuteNonQuery();
                        }
                    }
                    Transaction.Commit();
                    return Affected;
                }
            });
        }

        /// <summary>Deletes all rows of <paramref name="Collection"/>. Returns the number of removed rows.</summary>
        public int DeleteAllRows(string Collection) => Execute(C =>
        {
            string Table = EnsureCollectionTable(C, Collection);
            using (SQLiteCommand Command = LocalDatabase.Command(C, "DELETE FROM \"" + Table + "\";"))
            {
                // The count comes from SQLite's changes counter for this DELETE.
                return Command.ExecuteNonQuery();
            }
        });

        #endregion

        #region disposal

        /// <summary>Closes the connection. Further operations on this instance fail.</summary>
        public void Dispose()
        {
            lock (_sync)
            {
                // Disposing a second time is a no-op. Holding the lock means no operation is
                // running on the connection while it closes.
                if (IsDisposed)
                {
                    return;
                }
                IsDisposed = true;
                CloseConnection();
            }
        }

        #endregion
    }
}

using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace EasyScreenRecorder.Data
{
    /// <summary>
    /// Typed document collection backed by its own SQLite table. Documents are
    /// serialized with LocalDatabase.JsonSettings. The document id (read and
    /// written through DocumentIdAccessor&lt;T&gt;) maps to the row id.
    /// </summary>
    public sealed class LocalCollection<T> where T : class, new()
    {
        private readonly LocalDatabase _db;

        internal LocalCollection(LocalDatabase Database, string Name)
        {
            _db = Database;
            this.Name = Name;
        }

        /// <summary>Logical collection name.</summary>
        public string Name { get; }

        private static string Serialize(T Doc) => JsonConvert.SerializeObject(Doc, LocalDatabase.JsonSettings);

        private static T Deserialize(long Id, string Json)
        {
            // Stored "null" JSON yields a fresh T instead of null. The row id is always written
            // into the result, overriding any id inside the JSON.
            T Result = JsonConvert.DeserializeObject<T>(Json, LocalDatabase.JsonSettings) ?? new T();
            DocumentIdAccessor<T>.Set(Result, Id);
            return Result;
        }

        /// <summary>All documents in insertion order.</summary>
        public IEnumerable<T> FindAll()
        {
            // ToList materializes the rows, so deserialization errors surface here and not during
            // later enumeration.
            return _db.ReadRows(Name).Select(M => Deserialize(M.Id, M.Json)).ToList();
        }

        /// <summary>Documents matching the predicate (no predicate: all documents).</summary>
        public IEnumerable<T> Find(Func<T, bool> Predicate)
        {
            IEnumerable<T> All = FindAll();
            // The predicate runs in memory after every row has been loaded and deserialized.
            return Predicate == null ? All : All.Where(Predicate).ToList();
        }

        /// <summary>Document with the given id, or null.</summary>
        public T FindById(long Id)
        {
            string Json = _db.Execute(C =>
            {
                string Table = _db.EnsureCollectionTable(C, Name);
                using (SQLiteCommand Command = LocalDatabase.Command(C, "SELECT data FROM \"" + Table + "\" WHERE id = @id;"))
                {
                    Command.Parameters.AddWithValue("@id", Id);
                    return Command.ExecuteScalar() as string;
                }
            });
            return Json == null ? null : Deserialize(Id, Json);
        }

        /// <summary>Number of documents in the collection.</summary>
        public int Count() => _db.Execute(C =>
        {
            string Table = _db.EnsureCollectionTable(C, Name);
            using (SQLiteCommand Command = LocalDatabase.Command(C, "SELECT COUNT(*) FROM \"" + Table + "\";"))
            {
                // COUNT(*) comes back as a long. The conversion throws past int.MaxValue rows.
                return Convert.ToInt32(Command.ExecuteScalar());
            }
        });

        /// <summary>
        /// Inserts the document. A positive id value the document carries is
        /// honored, and otherwise the newly assigned row id is written back to
        /// the document's id property (if it has one). Returns the document id.
        /// </summary>
        public long Insert(T Doc)
        {
            if (Doc == null)
            {
                throw new ArgumentNullException(nameof(Doc));
            }
            string Json = Serialize(Doc);
            // A positive id is inserted as given. If that id already exists, the plain INSERT
            // fails with a constraint error.
            long ExplicitId = DocumentIdAccessor<T>.Get(Doc);
            // Serialization happens before the lock, so JSON work does not block other database
            // users.
            long Id = _db.Execute(C => InsertCore(C, Json, ExplicitId));
            DocumentIdAccessor<T>.Set(Doc, Id);
            return Id;
        }

        private long InsertCore(SQLiteConnection C, string Json, long ExplicitId)
        {
            string Table = _db.EnsureCollectionTable(C, Name);
            long Now = LocalDatabase.Now();
            using (SQLiteCommand Command = ExplicitId > 0
                       ? LocalDatabase.Command(C, "INSERT INTO \"" + Table + "\" (id, data, created_at, updated_at) VALUES (@id, @data, @now, @now);")
                       : LocalDatabase.Command(C, "INSERT INTO \"" + Table + "\" (data, created_at, updated_at) VALUES (@data, @now, @now);"))
            {
                if (ExplicitId > 0)
                {
                    Command.Parameters.AddWithValue("@id", ExplicitId);
                }
                Command.Parameters.AddWithValue("@data", Json);
                Command.Parameters.AddWithValue("@now", Now);
                Command.ExecuteNonQuery();
                // LastInsertRowId belongs to the connection. It is correct here only because
                // Execute holds the lock across the insert.
                return ExplicitId > 0 ? ExplicitId : C.LastInsertRowId;
            }
        }

        private int UpdateCore(SQLiteConnection C, long Id, string Json)
        {
            string Table = _db.EnsureCollectionTable(C, Name);
            using (SQLiteCommand Command = LocalDatabase.Command(C, "UPDATE \"" + Table + "\" SET data = @data, updated_at = @now WHERE id = @id;"))
            {
                Command.Parameters.AddWithValue("@data", Json);
                Command.Parameters.AddWithValue("@now", LocalDatabase.Now());
                Command.Parameters.AddWithValue("@id", Id);
                return Command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates an existing document by its id (without writing the document back into itself).
        /// Returns false when the document carries no id or no row with that id exists.
        /// </summary>
        public bool Update(T Doc)
        {
            if (Doc == null)
            {
                throw new ArgumentNullException(nameof(Doc));
            }
            long Id = DocumentIdAccessor<T>.Get(Doc);
            // A document without a positive id cannot match a row, so the update is skipped.
            if (Id <= 0)
            {
                return false;
            }
            string Json = Serialize(Doc);
            return _db.Execute(C => UpdateCore(C, Id, Json)) > 0;
        }

        /// <summary>Updates the document by id, or inserts it when no such row exists. Returns true when it was inserted.</summary>
        public bool Upsert(T Doc)
        {
            if (Doc == null)
            {
                throw new ArgumentNullException(nameof(Doc));
            }
            long Id = DocumentIdAccessor<T>.Get(Doc);
            string Json = Serialize(Doc);
            (long NewId, bool Inserted) = _db.Execute(C =>
                Id <= 0 || UpdateCore(C, Id, Json) <= 0
                    ? (InsertCore(C, Json, Id), true)
                    : (Id, false));
            DocumentIdAccessor<T>.Set(Doc, NewId);
            return Inserted;
        }

        /// <summary>Deletes the document with the given id. Returns whether such a document existed.</summary>
        public bool Delete(long Id) => _db.Execute(C =>
        {
            string Table = _db.EnsureCollectionTable(C, Name);
            using (SQLiteCommand Command = LocalDatabase.Command(C, "DELETE FROM \"" + Table + "\" WHERE id = @id;"))
            {
                Command.Parameters.AddWithValue("@id", Id);
                return Command.ExecuteNonQuery() > 0;
            }
        });

        /// <summary>Deletes all documents of the collection. Returns the number of deleted documents.</summary>
        public int DeleteAll() => _db.Execute(C =>
        {
            string Table = _db.EnsureCollectionTable(C, Name);
            using (SQLiteCommand Command = LocalDatabase.Command(C, "DELETE FROM \"" + Table + "\";"))
            {
                return Command.ExecuteNonQuery();
            }
        });

        /// <summary>Replaces all documents of the collection inside one transaction (used by collection-style rewrites).</summary>
        public void ReplaceAll(IEnumerable<T> Docs)
        {
            // Null input or null elements are treated as nothing, so ReplaceAll(null) empties the
            // collection.
            List<T> List = (Docs ?? Enumerable.Empty<T>()).Where(M => M != null).ToList();
            List<string> Jsons = List.Select(Serialize).ToList();
            List<long> Ids = _db.Execute(C =>
            {
                string Table = _db.EnsureCollectionTable(C, Name);
                List<long> Created = new List<long>(List.Count);
                using (SQLiteTransaction Transaction = C.BeginTransaction())
                {
                    using (SQLiteCommand Command = LocalDatabase.Command(C, "DELETE FROM \"" + Table + "\";", Transaction))
                    {
                        Command.ExecuteNonQuery();
                    }
                    foreach (string Json in Jsons)
                    {
                        // Passing 0 forces new ids, so any id the documents carried is discarded
                        // and ids are reassigned.
                        Created.Add(InsertCore(C, Json, 0));
                    }
                    Transaction.Commit();
                    return Created;
                }
            });
            // Ids are written back only after the commit, in the same order as List. On failure
            // the documents keep their old ids.
            for (int I = 0; I < List.Count; I++)
            {
                DocumentIdAccessor<T>.Set(List[I], Ids[I]);
            }
        }
    }
}

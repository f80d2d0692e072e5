using System;
using System.IO;
using System.Linq;
using EasyScreenRecorder.Data;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    public class DataStoreTests : IDisposable
    {
        public class Note
        {
            [DocumentId]
            public long Id { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder. These tests
        /// open stores by path and never touch the default store, so they need no Global
        /// collection.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;

        public void Dispose()
        {
            // A file still held open makes the delete throw; the error is ignored so cleanup can't
            // fail a test that passed.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void KeyValuesAndCollectionsAreKeptInTheFile()
        {
            string file = Path.Combine(_dir, "data.db");
            // The store is closed and opened again below, so the second block only sees what
            // reached the file.
            using (var db = LocalDatabase.Open(file))
            {
                Assert.False(db.IsInMemory);
                db.Set("answer", 42);
                db.Set("gone", "x");
                Assert.True(db.Delete("gone"));
                // After Delete the key is gone, and Get returns the given fallback.
                Assert.Equal("fallback", db.Get("gone", "fallback"));

                var notes = db.GetCollection<Note>("notes");
                var first = new Note { Text = "one" };
                long id = notes.Insert(first);
                // Insert writes the new id back into the [DocumentId] property.
                Assert.Equal(id, first.Id);
                first.Text = "uno";
                Assert.True(notes.Update(first));
                var second = new Note { Text = "two" };
                notes.Upsert(second);
                Assert.NotEqual(0, second.Id);
                Assert.True(notes.Delete(second.Id));
                notes.Insert(new Note { Text = "three" });
                Assert.Single(notes.Find(M => M.Text == "three"));
            }

            using (var db = LocalDatabase.Open(file))
            {
                Assert.Equal(42, db.Get("answer", 0));
                var notes = db.GetCollection<Note>("notes");
                // The deleted "two" is absent, and FindAll keeps insertion order.
                Assert.Equal(new[] { "uno", "three" }, notes.FindAll().Select(M => M.Text));
                Assert.Equal("uno", notes.FindById(notes.FindAll().First().Id).Text);

                // ReplaceAll drops every earlier document, and the new one still gets an id that
                // isn't 0.
                notes.ReplaceAll(new[] { new Note { Text = "only" } });
                var all = notes.FindAll().ToList();
                Assert.Single(all);
                Assert.NotEqual(0, all[0].Id);
            }
        }

        [Fact]
        public void FileThatCannotBeOpenedFallsBackToMemory()
        {
            // A folder stands where the database file should be.
            using var db = LocalDatabase.Open(_dir);
            // A folder can't be opened as a database file, so Open falls back to memory instead of
            // throwing.
            Assert.True(db.IsInMemory);
            db.Set("k", "v");
            Assert.Equal("v", db.Get<string>("k"));
        }
    }
}

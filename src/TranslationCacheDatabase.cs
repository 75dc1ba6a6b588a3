/*
 * Persists translated text blocks in a SQLite file under the app data directory, one
 * JSON-serialized row per file hash, model and page. The constructor opens a single connection and
 * ensures the table exists, and LoadPages, SavePage and DeletePages all run on that connection
 * under one lock, so calls from several threads are serialized. After Dispose the connection is
 * null and each method returns without touching the database, with LoadPages giving an empty
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfAnnotator
{
    /// <summary>
    /// SQLite cache for block-level translations, stored as one JSON record
    /// per file hash, model and page.
    /// </summary>
    public class TranslationCacheDatabase : IDisposable
    {
        private readonly string _dbPath;
        /// <summary>
        /// Null once Dispose has run; every method checks it inside the lock before querying.
        /// </summary>
        private SQLiteConnection? _connection;
        /// <summary>
        /// Guards the connection and its lifetime, so no query overlaps another query or Dispose.
        /// </summary>
        private readonly object _lock = new();

        public TranslationCacheDatabase()
        {
            // The directory must exist before SQLite can create the database file in it.
            string dir = AppPaths.DataDir;
            Directory.CreateDirectory(dir);
            _dbPath = Path.Combine(dir, "ocr_cache.db");
            InitializeDatabase();
        }

        // One cached record per (file, model, page); a page is rewritten as a whole.
        private void InitializeDatabase()
        {
            lock (_lock)
            {
                // Opening creates the file if it is absent, and CREATE TABLE IF NOT EXISTS leaves
                // an existing table and its rows untouched.
                _connection = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;");
                _connection.Open();

                using var command = new SQLiteCommand(@"
                    CREATE TABLE IF NOT EXISTS TranslationPages (
                        FileHash TEXT NOT NULL,
                        Model TEXT NOT NULL,
                        PageIndex INTEGER NOT NULL,
                        BlocksJson TEXT NOT NULL,
                        UpdatedAt INTEGER NOT NULL,
                        PRIMARY KEY (FileHash, Model, PageIndex)
                    )", _connection);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Loads every cached page for a file/model, keyed by page index.</summary>
        public Dictionary<int, List<TranslatedBlock>> LoadPages(string fileHash, string model)
        {
            var result = new Dictionary<int, List<TranslatedBlock>>();

            lock (_lock)
            {
                if (_connection == null) return result;

                using var command = new SQLiteCommand(
                    "SELECT PageIndex, BlocksJson FROM TranslationPages WHERE FileHash = @FileHash AND Model = @Model",
                    _connection);
                command.Parameters.AddWithValue("@FileHash", fileHash);
                command.Parameters.AddWithValue("@Model", model);

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    int pageIndex = Convert.ToInt32(reader["PageIndex"]);
                    // A null column is read as an empty array, and JSON that deserializes to null
                    // is also stored as an empty list, so a page present in the table always
                    // appears in the result unless its JSON fails to parse.
                    string json = Convert.ToString(reader["BlocksJson"]) ?? "[]";
                    try
                    {
                        var blocks = JsonSerializer.Deserialize<List<TranslatedBlock>>(json, JsonOptions);
                        result[pageIndex] = blocks ?? new List<TranslatedBlock>();
                    }
                    catch
                    {
                        // A corrupt page is skipped.
                    }
                }
            }

            return result;
        }

        public void SavePage(string fileHash, string model, int pageIndex, List<TranslatedBlock> blocks)
        {
            lock (_lock)
            {
                if (_connection == null) return;

                // Because the primary key covers file hash, model and page, saving the same page
                // again replaces the whole row rather than merging blocks into it.
                using var command = new SQLiteCommand(@"
                    INSERT OR REPLACE INTO TranslationPages (FileHash, Model, PageIndex, BlocksJson, UpdatedAt)
                    VALUES (@FileHash, @Model, @PageIndex, @BlocksJson, @UpdatedAt)", _connection);
                command.Parameters.AddWithValue("@FileHash", fileHash);
                command.Parameters.AddWithValue("@Model", model);
                command.Parameters.AddWithValue("@PageIndex", pageIndex);
                command.Parameters.AddWithValue("@BlocksJson", JsonSerializer.Serialize(blocks, JsonOptions));
                // Stored as Unix seconds in UTC.
                command.Parameters.AddWithValue("@UpdatedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Matches on file hash alone, so entries for every model are removed: a null pageIndex
        /// removes all pages of the file, otherwise only that page.
        /// </summary>
        public void DeletePages(string fileHash, int? pageIndex)
        {
            lock (_lock)
            {
                if (_connection == null) return;

                using var command = new SQLiteCommand(
                    pageIndex == null
                        ? "DELETE FROM TranslationPages WHERE FileHash = @FileHash"
                        : "DELETE FROM TranslationPages WHERE FileHash = @FileHash AND PageIndex = @PageIndex",
                    _connection);
                command.Parameters.AddWithValue("@FileHash", fileHash);
                if (pageIndex != null)
                    command.Parameters.AddWithValue("@PageIndex", pageIndex.Value);
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Later calls see null and return at once, and a second Dispose is harmless.
                _connection?.Dispose();
                _connection = null;
            }
        }

        /// <summary>
        /// Properties holding their type's default value, such as null, zero or false, are left out
        /// of the stored JSON.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        };
    }
}

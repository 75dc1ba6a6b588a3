/*
 * Caches OCR output in a SQLite file in the application's data folder, using two tables: word
 * lists keyed by file hash and page index, and table lists keyed by a cache key and page index.
 * Each page's list is stored as one JSON string. Loads return a dictionary from page index to
 * list, and saves overwrite the row for the same key and page. A single connection is opened in
 * the constructor and shared by every method under one lock. After Dispose, loads return empty
 * dictionaries and saves do nothing.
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
    /// OCR結果をキャッシュするためのデータベース。ファイルごとにハッシュ値をキーにしてOCR結果（単語・座標）を保持する。
    /// </summary>
    public class OcrCacheDatabase : IDisposable
    {
        private readonly string _dbPath;
        /// <summary>
        /// Opened by InitializeDatabase and set to null by Dispose; the null checks in the other
        /// methods rely on this.
        /// </summary>
        private SQLiteConnection? _connection;
        /// <summary>
        /// Serializes all access to the one shared connection, including Dispose, so a query never
        /// runs while the connection is being closed.
        /// </summary>
        private readonly object _lock = new object();

        public OcrCacheDatabase()
        {
            string dataDir = AppPaths.DataDir;
            // The folder must exist before SQLite can create the database file; this call does
            // nothing if the folder is already there.
            Directory.CreateDirectory(dataDir);
            _dbPath = Path.Combine(dataDir, "ocr_cache.db");
            
            // Opens the connection during construction, so any failure to open or create the
            // tables throws from the constructor.
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            lock (_lock)
            {
                _connection = new SQLiteConnection($"Data Source={_dbPath};Version=3;");
                _connection.Open();

                // IF NOT EXISTS keeps existing cached data when the database is reopened. The
                // composite primary key allows only one row per file and page, which the INSERT OR
                // REPLACE in SavePage relies on.
                using var cmd = new SQLiteCommand(@"
                    CREATE TABLE IF NOT EXISTS OcrPages (
                        FileHash TEXT NOT NULL,
                        PageIndex INTEGER NOT NULL,
                        Lang TEXT,
                        WordsJson TEXT NOT NULL,
                        UpdatedAt INTEGER NOT NULL,
                        PRIMARY KEY (FileHash, PageIndex)
                    )", _connection);
                cmd.ExecuteNonQuery();

                using var tableCmd = new SQLiteCommand(@"
                    CREATE TABLE IF NOT EXISTS OcrNativeTables (
                        CacheKey TEXT NOT NULL,
                        PageIndex INTEGER NOT NULL,
                        TablesJson TEXT NOT NULL,
                        UpdatedAt INTEGER NOT NULL,
                        PRIMARY KEY (CacheKey, PageIndex)
                    )", _connection);
                tableCmd.ExecuteNonQuery();
            }
        }

        public Dictionary<int, List<OcrTable>> LoadTables(string cacheKey)
        {
            var result = new Dictionary<int, List<OcrTable>>();
            lock (_lock)
            {
                // The connection is null only after Dispose, and the caller then gets an empty
                // result.
                if (_connection == null) return result;

                using var cmd = new SQLiteCommand("SELECT PageIndex, TablesJson FROM OcrNativeTables WHERE CacheKey = @Key", _connection);
                cmd.Parameters.AddWithValue("@Key", cacheKey);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    int pageIndex = Convert.ToInt32(reader["PageIndex"]);
                    string json = Convert.ToString(reader["TablesJson"]) ?? "[]";
                    try
                    {
                        // A JSON null deserializes to null and becomes an empty list. Any
                        // exception is swallowed, so a malformed row is left out of the result and
                        // that page looks uncached.
                        var tables = JsonSerializer.Deserialize<List<OcrTable>>(json, JsonOptions);
                        result[pageIndex] = tables ?? new List<OcrTable>();
                    }
                    catch { }
                }
            }
            return result;
        }

        public void SaveTables(string cacheKey, int pageIndex, List<OcrTable> tables)
        {
            lock (_lock)
            {
                if (_connection == null) return;

                // Saving the same key and page again replaces the earlier row; for example, two
                // saves of page 3 keep only the second list.
                using var cmd = new SQLiteCommand(@"
                    INSERT OR REPLACE INTO OcrNativeTables (CacheKey, PageIndex, TablesJson, UpdatedAt)
                    VALUES (@Key, @PageIndex, @TablesJson, @UpdatedAt)", _connection);
                cmd.Parameters.AddWithValue("@Key", cacheKey);
                cmd.Parameters.AddWithValue("@PageIndex", pageIndex);
                cmd.Parameters.AddWithValue("@TablesJson", JsonSerializer.Serialize(tables, JsonOptions));
                // Stored as Unix seconds in UTC; the load methods here never read it.
                cmd.Parameters.AddWithValue("@UpdatedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 指定ファイル（ハッシュ値）のOCRキャッシュをすべて読み込む
        /// </summary>
        public Dictionary<int, List<OcrWord>> LoadPages(string fileHash)
        {
            var result = new Dictionary<int, List<OcrWord>>();
            lock (_lock)
            {
                if (_connection == null) return result;

                using var cmd = new SQLiteCommand("SELECT PageIndex, WordsJson FROM OcrPages WHERE FileHash = @FileHash", _connection);
                cmd.Parameters.AddWithValue("@FileHash", fileHash);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Each row fills one dictionary entry; the primary key guarantees that page
                    // indices don't repeat within one file hash.
                    int pageIndex = Convert.ToInt32(reader["PageIndex"]);
                    string json = Convert.ToString(reader["WordsJson"]) ?? "[]";
                    try
                    {
                        var words = JsonSerializer.Deserialize<List<OcrWord>>(json, JsonOptions);
                        result[pageIndex] = words ?? new List<OcrWord>();
                    }
                    catch { }
                }
            }
            return result;
        }

        public void SavePage(string fileHash, int pageIndex, string lang, List<OcrWord> words)
        {
            lock (_lock)
            {
                if (_connection == null) return;

                using var cmd = new SQLiteCommand(@"
                    INSERT OR REPLACE INTO OcrPages (FileHash, PageIndex, Lang, WordsJson, UpdatedAt)
                    VALUES (@FileHash, @PageIndex, @Lang, @WordsJson, @UpdatedAt)", _connection);
                cmd.Parameters.AddWithValue("@FileHash", fileHash);
                cmd.Parameters.AddWithValue("@PageIndex", pageIndex);
                cmd.Parameters.AddWithValue("@Lang", lang);
                // Serialized with the shared options, so properties holding default values are
                // left out of the JSON and read back as defaults.
                cmd.Parameters.AddWithValue("@WordsJson", JsonSerializer.Serialize(words, JsonOptions));
                cmd.Parameters.AddWithValue("@UpdatedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                cmd.ExecuteNonQuery();
            }
        }
        
        public void Dispose()
        {
            lock(_lock)
            {
                // Setting the field to null inside the lock turns any later load into an empty
                // result and any later save into a no-op.
                _connection?.Dispose();
                _connection = null;
            }
        }

        /// <summary>
        /// WhenWritingDefault drops null, zero and false values when writing, which keeps each
        /// stored row smaller.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        };
    }
}

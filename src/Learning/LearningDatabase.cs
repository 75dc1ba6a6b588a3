/*
 * Stores a reader's learning data in one local SQLite file: books keyed by a content hash,
 * per-chapter mind-map markdown, saved answer cards arranged in reply threads with attachments and
 * optional groups, a log of model requests and responses, reading notes with highlight rectangles,
 * and reading time per day and per page. The constructor opens a single connection and runs schema
 * setup, which must finish before any other call; Dispose closes it. Every public method that
 * touches the connection takes _lock, while the private helpers (ReadRows, InsertRow, Scalar, Exec
 * and the Ensure methods) do not and rely on their caller already holding it. Deleting a
 * conversation or a single turn returns a DeletedConversation snapshot that RestoreSavedCard
 * writes back to undo the deletion.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// Times are stored as Unix seconds in UTC and returned as local DateTime values. Text columns
    /// that may be NULL come back as null or as empty strings, depending on the column.
    /// </summary>
    public class LearningDatabase : IDisposable
    {
        /// <summary>
        /// Full path of the database file, learning.db, inside the application data directory.
        /// </summary>
        readonly string _dbPath;
        /// <summary>
        /// The one open connection shared by every method; Dispose sets it to null.
        /// </summary>
        SQLiteConnection _connection;
        /// <summary>
        /// Serializes all use of the shared connection, including multi-statement transactions and
        /// the insert-then-read of last_insert_rowid.
        /// </summary>
        readonly object _lock = new object();

        /// <summary>
        /// Creates the data directory if it is missing, so that SQLite can create the file on first
        /// run, then opens the connection and brings the schema up to date.
        /// </summary>
        public LearningDatabase()
        {
            string dataDir = AppPaths.DataDir;
            Directory.CreateDirectory(dataDir);
            _dbPath = Path.Combine(dataDir, "learning.db");
            InitializeDatabase();
        }

        // ---- 初始化与迁移 ----

        void InitializeDatabase()
        {
            // Setup runs under the same lock as every other call, so no query can run against a
            // half-built schema.
            lock (_lock)
            {
                // Opening a connection to a path with no file creates an empty database there,
                // which the create statements below then fill.
                _connection = new SQLiteConnection($"Data Source={_dbPath};Version=3;");
                _connection.Open();

                // 已废弃的旧表，启动时删除
                string[] legacyTables =
                {
                    "Chapters", "KnowledgeCards", "Quizzes", "Mistakes",
                    "ExerciseBooks", "ReviewSchedule", "ChallengeRecords",
                    "RecallRoundProgress", "StudyGateSessions", "KnowledgeChats",
                    "ClozeCards", "StudyActivity", "PageReads"
                };
                // Tables no longer used are dropped on every start. The names come from the fixed
                // list above, not from input. A failed drop is logged and skipped, so one bad
                // table cannot stop startup.
                foreach (string t in legacyTables)
                {
                    try
                    {
                        using var cmd = new SQLiteCommand($"DROP TABLE IF EXISTS {t}", _connection);
                        cmd.ExecuteNonQuery();
                    }
                    catch (SQLiteException e)
                    {
                        Logger.Log($"[学习库] 删除旧表 {t} 失败：" + e.Message);
                    }
                }

                // Each CREATE uses IF NOT EXISTS, so running it against an existing database
                // leaves tables and their data untouched.
                string[] createStatements =
                {
                    @"CREATE TABLE IF NOT EXISTS Books (
                        FileHash TEXT PRIMARY KEY,
                        Title TEXT,
                        FilePath TEXT,
                        PageCount INTEGER,
                        CreatedAt INTEGER
                    )",
                    @"CREATE TABLE IF NOT EXISTS ChapterMindmaps (
                        BookHash TEXT NOT NULL,
                        Title TEXT NOT NULL,
                        StartPage INTEGER NOT NULL,
                        Markdown TEXT NOT NULL,
                        UpdatedAt INTEGER NOT NULL,
                        PRIMARY KEY (BookHash, Title, StartPage)
                    )",
                    @"CREATE TABLE IF NOT EXISTS BookOutlineLevel (
                        BookHash TEXT PRIMARY KEY,
                        Level INTEGER NOT NULL
                    )",
                    @"CREATE TABLE IF NOT EXISTS SavedCards (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        BookHash TEXT,
                        SourceLabel TEXT,
                        Page INTEGER,
                        SystemPrompt TEXT,
                        UserContent TEXT,
                        Body TEXT,
                        CreatedAt INTEGER,
                        Favorite INTEGER DEFAULT 0,
                        ParentId INTEGER,
                        Question TEXT,
                        Source TEXT,
                        GroupId INTEGER,
                        Title TEXT
                    )",
                    "CREATE INDEX IF NOT EXISTS idx_saved_book ON SavedCards(BookHash)",
                    @"CREATE TABLE IF NOT EXISTS ConversationGroups (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Name TEXT NOT NULL,
                        CreatedAt INTEGER
                    )",
                    @"CREATE TABLE IF NOT EXISTS SavedCardAttachments (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        CardId INTEGER NOT NULL,
                        Seq INTEGER NOT NULL,
                        Kind TEXT NOT NULL,
                        Name TEXT,
                        Content TEXT,
                        Truncated INTEGER DEFAULT 0,
                        Data BLOB
                    )",
                    "CREATE INDEX IF NOT EXISTS idx_saved_att_card ON SavedCardAttachments(CardId)",
                    @"CREATE TABLE IF NOT EXISTS LlmExchanges (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        BookHash TEXT,
                        Model TEXT,
                        SystemPrompt TEXT,
                        UserContent TEXT,
                        HasImage INTEGER DEFAULT 0,
                        Response TEXT,
                        Status TEXT,
                        Error TEXT,
                        CreatedAt INTEGER
                    )",
                    "CREATE INDEX IF NOT EXISTS idx_llmex_time ON LlmExchanges(CreatedAt)"
                };

                // 升级老库：补列，失败忽略（列已存在会直接抛错，我们就吞掉）
                string[] migrations =
                {
                    "ALTER TABLE SavedCards ADD COLUMN Favorite INTEGER DEFAULT 0",
                    "ALTER TABLE SavedCards ADD COLUMN ParentId INTEGER",
                    "ALTER TABLE SavedCards ADD COLUMN Question TEXT",
                    "ALTER TABLE SavedCards ADD COLUMN Source TEXT",
                    "ALTER TABLE SavedCards ADD COLUMN GroupId INTEGER",
                    "ALTER TABLE SavedCards ADD COLUMN Title TEXT",
                    "ALTER TABLE LlmExchanges ADD COLUMN BookHash TEXT"
                };
                // The ALTERs run before the CREATEs. On an older database they add the columns the
                // current code reads; on a new database the tables do not exist yet, so each ALTER
                // fails quietly and the CREATEs that follow build the tables with every column
                // already present. A rerun on an up-to-date database fails with a duplicate column
                // error, which is also swallowed.
                foreach (string sql in migrations)
                {
                    try
                    {
                        using var cmd = new SQLiteCommand(sql, _connection);
                        cmd.ExecuteNonQuery();
                    }
                    catch (SQLiteException)
                    {
                        // 列已存在：升级重跑时的常态，不记日志免得吵
                    }
                }

                // A failing statement is logged and skipped, so the remaining tables and indexes
                // are still attempted.
                foreach (string sql in createStatements)
                {
                    try
                    {
                        using var cmd = new SQLiteCommand(sql, _connection);
                        cmd.ExecuteNonQuery();
                    }
                    catch (SQLiteException ex)
                    {
                        Logger.Log("[学习库] 初始化语句跳过：" + ex.Message);
                    }
                }

                // Both helpers run inside this lock and rely on it, as neither takes the lock
                // itself.
                EnsureReadingTables();
                EnsureMindmapStateTable();
            }
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC; this is the value stored in every CreatedAt
        /// and UpdatedAt column.
        /// </summary>
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// Reverses Now() into local time. Callers check for NULL first, because a NULL column
        /// cannot be read as a long.
        /// </summary>
        static DateTime ToDate(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;

        // ---- 图书 ----

        public void SaveBook(string fileHash, string title, string filePath, int pageCount)
        {
            // A missing hash means the book cannot be keyed, so nothing is written and no error is
            // raised.
            if (string.IsNullOrEmpty(fileHash)) return;
            lock (_lock)
            {
                // INSERT OR REPLACE overwrites the title, path and page count. The COALESCE
                // subquery reads the existing row's CreatedAt before the replacement, so a book
                // saved again keeps its first-seen time, and @now is used only for a hash not seen
                // before.
                using var cmd = new SQLiteCommand(@"
                    INSERT OR REPLACE INTO Books (FileHash, Title, FilePath, PageCount, CreatedAt)
                    VALUES (@h, @t, @p, @pc,
                            COALESCE((SELECT CreatedAt FROM Books WHERE FileHash=@h), @now))", _connection);
                cmd.Parameters.AddWithValue("@h", fileHash);
                cmd.Parameters.AddWithValue("@t", title ?? string.Empty);
                cmd.Parameters.AddWithValue("@p", filePath ?? string.Empty);
                cmd.Parameters.AddWithValue("@pc", pageCount);
                cmd.Parameters.AddWithValue("@now", Now());
                cmd.ExecuteNonQuery();
            }
        }

        // ---- 导图层级偏好 ----

        public int GetOutlineLevel(string bookHash)
        {
            // -1 means no stored preference. It is returned both for an empty hash and for a book
            // without a row, so callers can fall back to a default level.
            if (string.IsNullOrEmpty(bookHash)) return -1;
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "SELECT Level FROM BookOutlineLevel WHERE BookHash=@h", _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                var v = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches; DBNull is checked as well before
                // converting.
                return v == null || v == DBNull.Value ? -1 : Convert.ToInt32(v);
            }
        }

        /// <summary>
        /// One row per book; saving again replaces the previous level.
        /// </summary>
        public void SetOutlineLevel(string bookHash, int level)
        {
            if (string.IsNullOrEmpty(bookHash)) return;
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "INSERT OR REPLACE INTO BookOutlineLevel (BookHash, Level) VALUES (@h, @l)", _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                cmd.Parameters.AddWithValue("@l", level);
                cmd.ExecuteNonQuery();
            }
        }

        // ---- 章节导图 ----

        /// <summary>某本书的全部章节导图（键：标题+起始页）</summary>
        public Dictionary<(string Title, int StartPage), string> GetChapterMindmaps(string bookHash)
        {
            // Always returns a dictionary, empty when the hash is empty or the book has no mind
            // maps.
            var dict = new Dictionary<(string, int), string>();
            if (string.IsNullOrEmpty(bookHash)) return dict;
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "SELECT Title, StartPage, Markdown FROM ChapterMindmaps WHERE BookHash=@h", _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The table's primary key makes (Title, StartPage) unique per book. Two
                    // chapters with the same title stay apart if they start on different pages.
                    dict[(r.GetString(0), r.GetInt32(1))] = r.GetString(2);
                }
            }
            return dict;
        }

        /// <summary>
        /// Writes or overwrites the map for one (book, title, start page) key and stamps UpdatedAt
        /// with the current time.
        /// </summary>
        public void SaveChapterMindmap(string bookHash, string title, int startPage, string markdown)
        {
            if (string.IsNullOrEmpty(bookHash)) return;
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(@"
                    INSERT OR REPLACE INTO ChapterMindmaps (BookHash, Title, StartPage, Markdown, UpdatedAt)
                    VALUES (@h, @t, @p, @m, @now)", _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                cmd.Parameters.AddWithValue("@t", title ?? string.Empty);
                cmd.Parameters.AddWithValue("@p", startPage);
                cmd.Parameters.AddWithValue("@m", markdown ?? string.Empty);
                cmd.Parameters.AddWithValue("@now", Now());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A null title is turned into an empty string, as SaveChapterMindmap does, so a map saved
        /// with a null title can be deleted with a null title.
        /// </summary>
        public void DeleteChapterMindmap(string bookHash, string title, int startPage)
        {
            if (string.IsNullOrEmpty(bookHash)) return;
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "DELETE FROM ChapterMindmaps WHERE BookHash=@h AND Title=@t AND StartPage=@p", _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                cmd.Parameters.AddWithValue("@t", title ?? string.Empty);
                cmd.Parameters.AddWithValue("@p", startPage);
                cmd.ExecuteNonQuery();
            }
        }

        // ---- 已保存的回答（长期记忆） ----

        public long AddSavedCard(SavedCard card)
        {
            // Inserts a new card and returns its row id. Favorite takes its column default of 0,
            // and GroupId and Title stay NULL; they are changed later by their own setters.
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(@"
                    INSERT INTO SavedCards (BookHash, SourceLabel, Page, SystemPrompt, UserContent, Body, CreatedAt, ParentId, Question, Source)
                    VALUES (@h, @s, @pg, @sys, @uc, @b, @now, @parent, @q, @src);
                    SELECT last_insert_rowid();", _connection);
                // A null BookHash is stored as SQL NULL, not as an empty string.
                // GetSavedCards(null) matches exactly these rows through IS NULL.
                cmd.Parameters.AddWithValue("@h", (object)card.BookHash ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@s", card.SourceLabel ?? string.Empty);
                cmd.Parameters.AddWithValue("@pg", card.Page);
                cmd.Parameters.AddWithValue("@sys", (object)card.SystemPrompt ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@uc", (object)card.UserContent ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@b", card.Body ?? string.Empty);
                cmd.Parameters.AddWithValue("@now", Now());
                cmd.Parameters.AddWithValue("@parent", (object)card.ParentId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@q", (object)card.Question ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@src", (object)card.Source ?? DBNull.Value);
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// ReadSavedCard reads columns by position, so this order must match its ordinals 0 to 13,
        /// and GetAllSavedCards counts on exactly 14 columns when it reads the joined book title at
        /// index 14.
        /// </summary>
        const string SavedCardColumns =
            "Id, BookHash, SourceLabel, Page, SystemPrompt, UserContent, Body, CreatedAt, Favorite, ParentId, Question, Source, GroupId, Title";

        /// <summary>
        /// Maps one row by ordinal. NULLs become null for optional text and ids, an empty string
        /// for SourceLabel and Body, 0 for Page, DateTime.MinValue for CreatedAt and false for
        /// Favorite. Any non-zero Favorite counts as true.
        /// </summary>
        static SavedCard ReadSavedCard(SQLiteDataReader r) => new()
        {
            Id = r.GetInt64(0),
            BookHash = r.IsDBNull(1) ? null : r.GetString(1),
            SourceLabel = r.IsDBNull(2) ? string.Empty : r.GetString(2),
            Page = r.IsDBNull(3) ? 0 : r.GetInt32(3),
            SystemPrompt = r.IsDBNull(4) ? null : r.GetString(4),
            UserContent = r.IsDBNull(5) ? null : r.GetString(5),
            Body = r.IsDBNull(6) ? string.Empty : r.GetString(6),
            CreatedAt = r.IsDBNull(7) ? DateTime.MinValue : ToDate(r.GetInt64(7)),
            Favorite = !r.IsDBNull(8) && r.GetInt64(8) != 0,
            ParentId = r.IsDBNull(9) ? null : r.GetInt64(9),
            Question = r.IsDBNull(10) ? null : r.GetString(10),
            Source = r.IsDBNull(11) ? null : r.GetString(11),
            GroupId = r.IsDBNull(12) ? null : r.GetInt64(12),
            Title = r.IsDBNull(13) ? null : r.GetString(13),
        };

        /// <summary>附件随对话卡保存：Seq 保持原顺序</summary>
        public void AddSavedCardAttachments(long cardId, IReadOnlyList<SavedCardAttachment> attachments)
        {
            // An empty list returns before the lock and the transaction are taken.
            if (attachments.Count == 0) return;
            lock (_lock)
            {
                // All rows go in one transaction, so a failure part way through commits none of
                // this card's attachments.
                using var tx = _connection.BeginTransaction();
                for (int i = 0; i < attachments.Count; i++)
                {
                    var a = attachments[i];
                    using var cmd = new SQLiteCommand(@"
                        INSERT INTO SavedCardAttachments (CardId, Seq, Kind, Name, Content, Truncated, Data)
                        VALUES (@c, @seq, @k, @n, @ct, @tr, @d)", _connection, tx);
                    cmd.Parameters.AddWithValue("@c", cardId);
                    // Seq is the position in the given list (0, 1, 2 …), so reading back with
                    // ORDER BY Seq returns the attachments in the order they were passed.
                    cmd.Parameters.AddWithValue("@seq", i);
                    cmd.Parameters.AddWithValue("@k", a.Kind);
                    cmd.Parameters.AddWithValue("@n", (object)a.Name ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ct", (object)a.Content ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@tr", a.Truncated ? 1 : 0);
                    cmd.Parameters.AddWithValue("@d", (object)a.Data ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns an empty list for a card with no attachments, or for an id that does not exist.
        /// </summary>
        public List<SavedCardAttachment> GetSavedCardAttachments(long cardId)
        {
            var list = new List<SavedCardAttachment>();
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "SELECT Kind, Name, Content, Truncated, Data FROM SavedCardAttachments WHERE CardId=@c ORDER BY Seq",
                    _connection);
                cmd.Parameters.AddWithValue("@c", cardId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    list.Add(new SavedCardAttachment
                    {
                        Kind = r.GetString(0),
                        Name = r.IsDBNull(1) ? null : r.GetString(1),
                        Content = r.IsDBNull(2) ? null : r.GetString(2),
                        Truncated = !r.IsDBNull(3) && r.GetInt64(3) != 0,
                        Data = r.IsDBNull(4) ? null : (byte[])r.GetValue(4)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Lists the top-level cards (the start of each conversation) for one book, or for cards
        /// saved without a book when bookHash is null. Favorites come first, then newest first by
        /// Id, up to limit rows.
        /// </summary>
        public List<SavedCard> GetSavedCards(string bookHash, int limit = 200)
        {
            var list = new List<SavedCard>();
            lock (_lock)
            {
                // SQL's = never matches NULL, so the book-less case needs IS NULL and binds no @h
                // parameter.
                string where = bookHash == null ? "BookHash IS NULL" : "BookHash=@h";
                using var cmd = new SQLiteCommand($@"
                    SELECT {SavedCardColumns}
                    FROM SavedCards WHERE {where} AND ParentId IS NULL ORDER BY Favorite DESC, Id DESC LIMIT @lim", _connection);
                if (bookHash != null) cmd.Parameters.AddWithValue("@h", bookHash);
                cmd.Parameters.AddWithValue("@lim", limit);
                using var r = cmd.ExecuteReader();
                while (r.Read()) list.Add(ReadSavedCard(r));
            }
            return list;
        }

        /// <summary>
        /// Lists top-level cards across every book, with favorites first and then newest, and fills
        /// BookTitle from the Books table.
        /// </summary>
        public List<SavedCard> GetAllSavedCards(int limit = 500)
        {
            var list = new List<SavedCard>();
            lock (_lock)
            {
                // 跳过追问/修改记录（ParentId 非空），只列起点卡片
                var cols = string.Join(", ",
                    SavedCardColumns.Split(", ").Select(c => "s." + c));
                using var cmd = new SQLiteCommand($@"
                    SELECT {cols}, b.Title FROM SavedCards s LEFT JOIN Books b ON b.FileHash = s.BookHash
                    WHERE s.ParentId IS NULL ORDER BY s.Favorite DESC, s.Id DESC LIMIT @lim", _connection);
                cmd.Parameters.AddWithValue("@lim", limit);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var c = ReadSavedCard(r);
                    // The LEFT JOIN keeps cards whose book has no Books row; their BookTitle is
                    // null.
                    c.BookTitle = r.IsDBNull(14) ? null : r.GetString(14);
                    list.Add(c);
                }
            }
            return list;
        }

        // ---- 删除对话的撤销 ----

        /// <summary>删除对话的备份，留待撤销（含其追问线上所有卡与附件）</summary>
        public sealed class DeletedConversation
        {
            /// <summary>
            /// Each card row is kept as a map from column name to raw value, with its original Id,
            /// so RestoreSavedCard can write it back unchanged.
            /// </summary>
            internal List<Dictionary<string, object>> Cards { get; } = new();
            /// <summary>
            /// Attachment rows are stored the same way, including their own Id and CardId.
            /// </summary>
            internal List<Dictionary<string, object>> Attachments { get; } = new();
        }

        /// <summary>
        /// Snapshots a conversation's top card, its direct replies and all their attachments, then
        /// deletes them. The snapshot is taken first, because after the delete nothing is left to
        /// read.
        /// </summary>
        public DeletedConversation DeleteSavedCardUndoable(long id)
        {
            var deleted = new DeletedConversation();
            lock (_lock)
            {
                // Both queries use the same Id-or-ParentId rule as DeleteSavedCard, so the backup
                // covers exactly the rows that DeleteSavedCard removes.
                ReadRows("SELECT * FROM SavedCards WHERE Id=@id OR ParentId=@id", id, deleted.Cards);
                ReadRows("SELECT * FROM SavedCardAttachments WHERE CardId IN (SELECT Id FROM SavedCards WHERE Id=@id OR ParentId=@id)", id, deleted.Attachments);
            }
            // DeleteSavedCard takes _lock itself; C# locks are reentrant, but here it is called
            // after this lock block has already been released.
            DeleteSavedCard(id);
            return deleted;
        }

        /// <summary>
        /// Writes every backed-up card and attachment back in one transaction. INSERT OR REPLACE
        /// with the original Ids also puts back rows that still exist but were changed, for example
        /// a reply that DeleteTurnUndoable promoted.
        /// </summary>
        public void RestoreSavedCard(DeletedConversation backup)
        {
            lock (_lock)
            {
                using var tx = _connection.BeginTransaction();
                // Cards are inserted before attachments, in the same order they were read, so the
                // attachments' CardId values again point to present cards.
                foreach (var card in backup.Cards) InsertRow("SavedCards", card, tx);
                foreach (var att in backup.Attachments) InsertRow("SavedCardAttachments", att, tx);
                tx.Commit();
            }
        }

        /// <summary>
        /// Copies every column of every result row into a name-to-value dictionary. The caller must
        /// hold _lock.
        /// </summary>
        void ReadRows(string sql, long id, List<Dictionary<string, object>> into)
        {
            using var cmd = new SQLiteCommand(sql, _connection);
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var row = new Dictionary<string, object>(r.FieldCount);
                // GetValue keeps NULLs as DBNull.Value, so InsertRow binds them back as SQL NULL.
                for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.GetValue(i);
                into.Add(row);
            }
        }

        void InsertRow(string table, Dictionary<string, object> row, SQLiteTransaction tx)
        {
            var cols = row.Keys.ToList();
            using var cmd = new SQLiteCommand(
                $"INSERT OR REPLACE INTO {table} ({string.Join(", ", cols)}) VALUES ({string.Join(", ", cols.Select((_, i) => "@p" + i))})",
                _connection, tx);
            // Parameter i is bound to the value of column i, so the name list and value list line
            // up by position.
            for (int i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue("@p" + i, row[cols[i]]);
            cmd.ExecuteNonQuery();
        }

        // ---- 会话分组 ----

        public List<ConversationGroup> GetConversationGroups()
        {
            var list = new List<ConversationGroup>();
            lock (_lock)
            {
                // Groups come back in creation order, because Id increases with each insert.
                using var cmd = new SQLiteCommand("SELECT Id, Name FROM ConversationGroups ORDER BY Id", _connection);
                using var r = cmd.ExecuteReader();
                while (r.Read()) list.Add(new ConversationGroup { Id = r.GetInt64(0), Name = r.GetString(1) });
            }
            return list;
        }

        /// <summary>
        /// Returns the new group's id. The insert and last_insert_rowid run in one command under
        /// the lock, so no other insert can slip between them.
        /// </summary>
        public long AddConversationGroup(string name)
        {
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "INSERT INTO ConversationGroups (Name, CreatedAt) VALUES (@n, @now); SELECT last_insert_rowid();", _connection);
                cmd.Parameters.AddWithValue("@n", name);
                cmd.Parameters.AddWithValue("@now", Now());
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Renaming a group that does not exist changes no rows and raises no error.
        /// </summary>
        public void RenameConversationGroup(long id, string name)
        {
            lock (_lock)
            {
                using var cmd = new SQLiteCommand("UPDATE ConversationGroups SET Name=@n WHERE Id=@id", _connection);
                cmd.Parameters.AddWithValue("@n", name);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// First clears GroupId on every card in the group, then removes the group, all in one
        /// transaction, so no card is left pointing at a deleted group.
        /// </summary>
        public void DeleteConversationGroup(long id)
        {
            lock (_lock)
            {
                using var tx = _connection.BeginTransaction();
                // The cards themselves are kept; they simply become ungrouped.
                using (var cmd = new SQLiteCommand("UPDATE SavedCards SET GroupId=NULL WHERE GroupId=@id", _connection, tx))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = new SQLiteCommand("DELETE FROM ConversationGroups WHERE Id=@id", _connection, tx))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// A null groupId is stored as NULL, which removes the card from any group.
        /// </summary>
        public void SetSavedCardGroup(long id, long? groupId)
        {
            lock (_lock)
            {
                using var cmd = new SQLiteCommand("UPDATE SavedCards SET GroupId=@g WHERE Id=@id", _connection);
                // The cast to object is needed so that ?? can choose between the boxed long and
                // DBNull.Value.
                cmd.Parameters.AddWithValue("@g", (object)groupId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>重命名对话标题：空白则清空</summary>
        public void SetSavedCardTitle(long id, string title)
        {
            lock (_lock)
            {
                using var cmd = new SQLiteCommand("UPDATE SavedCards SET Title=@t WHERE Id=@id", _connection);
                // Text is trimmed before it is stored; for example, "  Notes  " is saved as
                // "Notes".
                cmd.Parameters.AddWithValue("@t", string.IsNullOrWhiteSpace(title) ? DBNull.Value : title.Trim());
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the replies under one card, oldest first, which is the order the thread was
        /// written in.
        /// </summary>
        public List<SavedCard> GetSavedCardReplies(long parentId)
        {
            var list = new List<SavedCard>();
            lock (_lock)
            {
                // Only rows whose ParentId is this id are returned; the parent card itself is not
                // included.
                using var cmd = new SQLiteCommand(
                    $"SELECT {SavedCardColumns} FROM SavedCards WHERE ParentId=@p ORDER BY Id ASC", _connection);
                cmd.Parameters.AddWithValue("@p", parentId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) list.Add(ReadSavedCard(r));
            }
            return list;
        }

        /// <summary>
        /// A null body is stored as an empty string, keeping Body non-null in line with
        /// AddSavedCard.
        /// </summary>
        public void UpdateSavedCardBody(long id, string body)
        {
            lock (_lock)
            {
                using var cmd = new SQLiteCommand("UPDATE SavedCards SET Body=@b WHERE Id=@id", _connection);
                cmd.Parameters.AddWithValue("@b", body ?? string.Empty);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stored as 1 or 0. The card lists sort on this column in descending order, so favorites
        /// come first.
        /// </summary>
        public void SetSavedCardFavorite(long id, bool favorite)
        {
            lock (_lock)
            {
                using var cmd = new SQLiteCommand("UPDATE SavedCards SET Favorite=@f WHERE Id=@id", _connection);
                cmd.Parameters.AddWithValue("@f", favorite ? 1 : 0);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes a card, every card whose ParentId is that card, and their attachments. This
        /// deletion cannot be undone; use DeleteSavedCardUndoable for that.
        /// </summary>
        public void DeleteSavedCard(long id)
        {
            lock (_lock)
            {
                // Attachments are deleted first, because the subquery finds the card ids through
                // the SavedCards rows, which must still exist at that moment.
                using var attCmd = new SQLiteCommand(
                    "DELETE FROM SavedCardAttachments WHERE CardId IN (SELECT Id FROM SavedCards WHERE Id=@id OR ParentId=@id)",
                    _connection);
                attCmd.Parameters.AddWithValue("@id", id);
                attCmd.ExecuteNonQuery();
                // Runs outside any transaction, so the two deletes are committed one after the
                // other.
                using var cmd = new SQLiteCommand("DELETE FROM SavedCards WHERE Id=@id OR ParentId=@id", _connection);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        // ---- 模型请求/响应记录 ----

        public long AddLlmExchange(LlmExchange ex)
        {
            // Logs one model call and returns its new row id. Text fields default to empty
            // strings, while BookHash and Error stay NULL when they are not given.
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(@"
                    INSERT INTO LlmExchanges (BookHash, Model, SystemPrompt, UserContent, HasImage, Response, Status, Error, CreatedAt)
                    VALUES (@bh, @m, @sys, @uc, @img, @r, @st, @err, @now);
                    SELECT last_insert_rowid();", _connection);
                cmd.Parameters.AddWithValue("@bh", (object)ex.BookHash ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@m", ex.Model ?? string.Empty);
                cmd.Parameters.AddWithValue("@sys", ex.SystemPrompt ?? string.Empty);
                cmd.Parameters.AddWithValue("@uc", ex.UserContent ?? string.Empty);
                cmd.Parameters.AddWithValue("@img", ex.HasImage ? 1 : 0);
                cmd.Parameters.AddWithValue("@r", ex.Response ?? string.Empty);
                // A missing status is stored as "ok"; GetLlmExchanges maps a NULL status to "ok"
                // in the same way.
                cmd.Parameters.AddWithValue("@st", ex.Status ?? "ok");
                cmd.Parameters.AddWithValue("@err", (object)ex.Error ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@now", Now());
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// A null bookHash returns entries for all books, not only those without a book, unlike
        /// GetSavedCards. Results are newest first, up to limit rows.
        /// </summary>
        public List<LlmExchange> GetLlmExchanges(string bookHash = null, int limit = 500)
        {
            var list = new List<LlmExchange>();
            lock (_lock)
            {
                // The trailing space in the WHERE text keeps it apart from the ORDER BY that
                // follows; an empty string leaves the query unfiltered.
                string where = bookHash == null ? "" : "WHERE BookHash=@bh ";
                using var cmd = new SQLiteCommand($@"
                    SELECT Id, BookHash, Model, SystemPrompt, UserContent, HasImage, Response, Status, Error, CreatedAt
                    FROM LlmExchanges {where}ORDER BY Id DESC LIMIT @lim", _connection);
                if (bookHash != null) cmd.Parameters.AddWithValue("@bh", bookHash);
                cmd.Parameters.AddWithValue("@lim", limit);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    list.Add(new LlmExchange
                    {
                        Id = r.GetInt64(0),
                        BookHash = r.IsDBNull(1) ? null : r.GetString(1),
                        Model = r.IsDBNull(2) ? string.Empty : r.GetString(2),
                        SystemPrompt = r.IsDBNull(3) ? string.Empty : r.GetString(3),
                        UserContent = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                        HasImage = !r.IsDBNull(5) && r.GetInt64(5) != 0,
                        Response = r.IsDBNull(6) ? string.Empty : r.GetString(6),
                        Status = r.IsDBNull(7) ? "ok" : r.GetString(7),
                        Error = r.IsDBNull(8) ? null : r.GetString(8),
                        CreatedAt = r.IsDBNull(9) ? DateTime.MinValue : ToDate(r.GetInt64(9)),
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Deletes one log entry by id; a missing id is not an error.
        /// </summary>
        public void DeleteLlmExchange(long id)
        {
            lock (_lock)
            {
                using var cmd = new SQLiteCommand("DELETE FROM LlmExchanges WHERE Id=@id", _connection);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Empties the whole log for every book.
        /// </summary>
        public void ClearLlmExchanges()
        {
            lock (_lock)
            {
                using var cmd = new SQLiteCommand("DELETE FROM LlmExchanges", _connection);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The null-conditional calls and the null assignment let Dispose be called more than once
        /// without throwing.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _connection?.Close();
                _connection?.Dispose();
                _connection = null;
            }
        }

        // ---- 知识导图视图状态（每书一份 JSON） ----

        void EnsureMindmapStateTable()
        {
            // Runs during setup while InitializeDatabase holds the lock. A failure is logged and
            // does not stop startup.
            try
            {
                using var cmd = new SQLiteCommand(@"CREATE TABLE IF NOT EXISTS MindmapViewState (
                    BookHash TEXT PRIMARY KEY,
                    Json TEXT NOT NULL,
                    UpdatedAt INTEGER NOT NULL
                )", _connection);
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                Logger.Log("[学习库] 导图状态表初始化跳过：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the stored JSON for the book, or null when the hash is empty or nothing has been
        /// saved yet.
        /// </summary>
        public string GetMindmapViewState(string bookHash)
        {
            if (string.IsNullOrEmpty(bookHash)) return null;
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "SELECT Json FROM MindmapViewState WHERE BookHash=@h", _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                // The as cast turns both "no row" (null) and a NULL value into null.
                return cmd.ExecuteScalar() as string;
            }
        }

        /// <summary>每页累计阅读秒数</summary>
        public Dictionary<int, long> GetPageReadSeconds(string bookHash)
        {
            // Maps each page number to its total seconds, as summed by AddReadingTime. Pages never
            // recorded are absent from the result, not zero.
            var dict = new Dictionary<int, long>();
            if (string.IsNullOrEmpty(bookHash)) return dict;
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "SELECT Page, Seconds FROM ReadingPages WHERE BookHash=@h", _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                using var r = cmd.ExecuteReader();
                while (r.Read()) dict[r.GetInt32(0)] = r.GetInt64(1);
            }
            return dict;
        }

        /// <summary>
        /// One row per book; a new save replaces the old JSON and updates UpdatedAt. A null JSON
        /// value is stored as an empty string, because the column is NOT NULL.
        /// </summary>
        public void SaveMindmapViewState(string bookHash, string json)
        {
            if (string.IsNullOrEmpty(bookHash)) return;
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "INSERT OR REPLACE INTO MindmapViewState (BookHash, Json, UpdatedAt) VALUES (@h, @j, @now)",
                    _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                cmd.Parameters.AddWithValue("@j", json ?? string.Empty);
                cmd.Parameters.AddWithValue("@now", Now());
                cmd.ExecuteNonQuery();
            }
        }

        // ---- 阅读笔记与阅读记录（停留时长：每本书每天 + 每页） ----

        void EnsureReadingTables()
        {
            // Reading notes, plus two running totals: seconds per book per calendar day and
            // seconds per book per page. Each total is keyed by its primary key, so AddReadingTime
            // can upsert into it.
            string[] stmts =
            {
                @"CREATE TABLE IF NOT EXISTS ReadingNotes (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BookHash TEXT NOT NULL,
                    Page INTEGER NOT NULL,
                    Quote TEXT NOT NULL,
                    Note TEXT NOT NULL,
                    Rects TEXT,
                    CreatedAt INTEGER NOT NULL,
                    UpdatedAt INTEGER NOT NULL
                )",
                "CREATE INDEX IF NOT EXISTS idx_readingnotes_book ON ReadingNotes(BookHash)",
                @"CREATE TABLE IF NOT EXISTS ReadingDays (
                    BookHash TEXT NOT NULL,
                    Day TEXT NOT NULL,
                    Seconds INTEGER NOT NULL,
                    PRIMARY KEY (BookHash, Day)
                )",
                @"CREATE TABLE IF NOT EXISTS ReadingPages (
                    BookHash TEXT NOT NULL,
                    Page INTEGER NOT NULL,
                    Seconds INTEGER NOT NULL,
                    PRIMARY KEY (BookHash, Page)
                )"
            };
            foreach (var sql in stmts)
            {
                try
                {
                    using var cmd = new SQLiteCommand(sql, _connection);
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    Logger.Log("[学习库] 阅读记录表初始化跳过：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Inserts the note and writes the new Id and timestamps back onto the same object, so the
        /// caller's copy matches the stored row without being read again.
        /// </summary>
        public long AddReadingNote(ReadingNote note)
        {
            lock (_lock)
            {
                long now = Now();
                using var cmd = new SQLiteCommand(@"
                    INSERT INTO ReadingNotes (BookHash, Page, Quote, Note, Rects, CreatedAt, UpdatedAt)
                    VALUES (@h, @p, @q, @n, @r, @now, @now); SELECT last_insert_rowid();", _connection);
                cmd.Parameters.AddWithValue("@h", note.BookHash);
                cmd.Parameters.AddWithValue("@p", note.Page);
                cmd.Parameters.AddWithValue("@q", note.Quote ?? string.Empty);
                cmd.Parameters.AddWithValue("@n", note.Note ?? string.Empty);
                // Rectangles are stored as one text value; see SerializeRects for the format.
                cmd.Parameters.AddWithValue("@r", SerializeRects(note.Rects));
                cmd.Parameters.AddWithValue("@now", now);
                note.Id = Convert.ToInt64(cmd.ExecuteScalar());
                // CreatedAt and UpdatedAt both come from the same now value, so a new note has
                // identical timestamps.
                note.CreatedAt = note.UpdatedAt = ToDate(now);
                return note.Id;
            }
        }

        /// <summary>更新笔记正文</summary>
        public void UpdateReadingNoteText(long id, string text)
        {
            lock (_lock)
            {
                // Only the note text and UpdatedAt change; the quote, page and rectangles stay as
                // saved.
                using var cmd = new SQLiteCommand(
                    "UPDATE ReadingNotes SET Note=@n, UpdatedAt=@now WHERE Id=@id", _connection);
                cmd.Parameters.AddWithValue("@n", text ?? string.Empty);
                cmd.Parameters.AddWithValue("@now", Now());
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes one note by id; a missing id is not an error.
        /// </summary>
        public void DeleteReadingNote(long id)
        {
            lock (_lock)
            {
                using var cmd = new SQLiteCommand("DELETE FROM ReadingNotes WHERE Id=@id", _connection);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Notes come back in page order, and within a page by id, which is the order they were
        /// created.
        /// </summary>
        public List<ReadingNote> GetReadingNotes(string bookHash)
        {
            var list = new List<ReadingNote>();
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    @"SELECT Id, BookHash, Page, Quote, Note, Rects, CreatedAt, UpdatedAt
                    FROM ReadingNotes WHERE BookHash=@h ORDER BY Page ASC, Id ASC", _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    list.Add(new ReadingNote
                    {
                        Id = r.GetInt64(0),
                        BookHash = r.GetString(1),
                        Page = r.GetInt32(2),
                        Quote = r.GetString(3),
                        Note = r.GetString(4),
                        Rects = r.IsDBNull(5) ? new List<Rect>() : ParseRects(r.GetString(5)),
                        CreatedAt = ToDate(r.GetInt64(6)),
                        UpdatedAt = ToDate(r.GetInt64(7)),
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Writes each rectangle as x,y,width,height with at most two decimals and joins rectangles
        /// with ';'. For example, Rect(10.456, 20, 30.5, 4) becomes "10.46,20,30.5,4". Invariant
        /// culture keeps '.' as the decimal mark, so it cannot clash with the ',' separator on
        /// locales that use a decimal comma.
        /// </summary>
        internal static string SerializeRects(IEnumerable<Rect> rects)
        {
            if (rects == null) return string.Empty;
            // A null list gives an empty string, and ParseRects turns that back into an empty
            // list.
            return string.Join(";", rects.Select(r =>
                string.Join(",", new[] { r.X, r.Y, r.Width, r.Height }
                    .Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)))));
        }

        /// <summary>
        /// Reads the format from SerializeRects. A piece without exactly four parseable numbers is
        /// skipped, not treated as an error; for example, "1,2,3,4;bad;5,6,7,8" gives two
        /// rectangles.
        /// </summary>
        internal static List<Rect> ParseRects(string s)
        {
            var list = new List<Rect>();
            if (string.IsNullOrWhiteSpace(s)) return list;
            // RemoveEmptyEntries ignores empty pieces, such as those made by a trailing ';'.
            foreach (var part in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(',');
                if (f.Length == 4
                    && double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                    && double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
                    && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
                    && double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double h))
                    list.Add(new Rect(x, y, Math.Max(0, w), Math.Max(0, h)));
            }
            return list;
        }

        /// <summary>since 当天起所有书累计的阅读秒数</summary>
        public long GetReadingSecondsSince(DateTime since)
        {
            // Adds up every book's seconds from the given day onward, counting that day itself;
            // with no rows, COALESCE turns the NULL sum into 0.
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "SELECT COALESCE(SUM(Seconds), 0) FROM ReadingDays WHERE Day >= @d", _connection);
                // Days are stored as yyyy-MM-dd text. This fixed-width form makes a string
                // comparison order the same way as the dates, so "2024-03-09" >= "2024-03-01"
                // holds.
                cmd.Parameters.AddWithValue("@d", since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>累计一段阅读时长（page 为负时不记分页）</summary>
        public void AddReadingTime(string bookHash, int page, int seconds)
        {
            // Zero or negative durations are ignored, so the totals can only grow.
            if (seconds <= 0) return;
            lock (_lock)
            {
                using var tx = _connection.BeginTransaction();
                // The upsert adds to an existing total; for example, 30 and then 45 seconds on the
                // same day leave 75. The day total and the page total share one transaction, so
                // both are written or neither is.
                using (var cmd = new SQLiteCommand(@"
                    INSERT INTO ReadingDays (BookHash, Day, Seconds) VALUES (@h, @d, @s)
                    ON CONFLICT(BookHash, Day) DO UPDATE SET Seconds = Seconds + @s", _connection, tx))
                {
                    cmd.Parameters.AddWithValue("@h", bookHash);
                    // The day is taken from local time at the moment of the call, so a session
                    // that runs past midnight counts entirely on the day it is recorded.
                    cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("@s", seconds);
                    cmd.ExecuteNonQuery();
                }
                // A negative page still counts toward the day total, but skips the per-page total.
                if (page >= 0)
                {
                    using var cmd = new SQLiteCommand(@"
                        INSERT INTO ReadingPages (BookHash, Page, Seconds) VALUES (@h, @p, @s)
                        ON CONFLICT(BookHash, Page) DO UPDATE SET Seconds = Seconds + @s", _connection, tx);
                    cmd.Parameters.AddWithValue("@h", bookHash);
                    cmd.Parameters.AddWithValue("@p", page);
                    cmd.Parameters.AddWithValue("@s", seconds);
                    cmd.ExecuteNonQuery();
                }
                // The transaction commits only after both upserts have run.
                tx.Commit();
            }
        }

        /// <summary>
        /// Builds a book's totals in one pass: seconds per day, the overall total, the first and
        /// last reading day, the number of days read, and the topPages pages with the most time.
        /// </summary>
        public ReadingStats GetReadingStats(string bookHash, int topPages = 3)
        {
            var stats = new ReadingStats();
            lock (_lock)
            {
                using (var cmd = new SQLiteCommand("SELECT Day, Seconds FROM ReadingDays WHERE BookHash=@h", _connection))
                {
                    cmd.Parameters.AddWithValue("@h", bookHash);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // Rows whose Day text does not parse are skipped, and they do not count
                        // toward the total or toward DayCount either.
                        if (DateTime.TryParseExact(r.GetString(0), "yyyy-MM-dd",
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                        {
                            long s = r.GetInt64(1);
                            stats.Days[day] = s;
                            stats.TotalSeconds += s;
                        }
                    }
                }
                // Pages are sorted by time, most first. With the default topPages of 3, at most
                // three pages are returned.
                using (var cmd = new SQLiteCommand(
                    "SELECT Page, Seconds FROM ReadingPages WHERE BookHash=@h ORDER BY Seconds DESC LIMIT @n", _connection))
                {
                    cmd.Parameters.AddWithValue("@h", bookHash);
                    cmd.Parameters.AddWithValue("@n", topPages);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) stats.TopPages.Add((r.GetInt32(0), r.GetInt64(1)));
                }
            }
            // FirstDay and LastDay are set only when at least one day exists; otherwise they keep
            // whatever ReadingStats starts them with.
            stats.DayCount = stats.Days.Count;
            if (stats.Days.Count > 0)
            {
                stats.FirstDay = stats.Days.Keys.Min();
                stats.LastDay = stats.Days.Keys.Max();
            }
            return stats;
        }

        // ---- 单条消息删除 ----

        /// <summary>删除单张卡片并留待撤销；返回 (备份, 所在对话起点 id, 删除后的起点 id)。
        /// 删的是起点卡时，第一张追问卡提升为新起点</summary>
        public (DeletedConversation Backup, long RemovedId, long? ParentShift) DeleteTurnUndoable(long id)
        {
            // The same DeletedConversation type serves here, so RestoreSavedCard can undo a
            // single-turn delete too.
            var backup = new DeletedConversation();
            lock (_lock)
            {
                // ExecuteScalar gives null when no card has this id, and DBNull when the card
                // exists but is a top-level card with a NULL ParentId.
                var parentObj = Scalar("SELECT ParentId FROM SavedCards WHERE Id=@id", id);
                // Nothing is deleted for an unknown id; the empty backup makes a later restore
                // write nothing.
                if (parentObj == null) return (backup, id, null);

                // parent is null exactly when the card being deleted is the start of its
                // conversation.
                long? parent = parentObj is DBNull ? (long?)null : Convert.ToInt64(parentObj);
                long thread = parent ?? id;                      // 起点卡：线上所有卡都在它之下
                // The whole thread is backed up, not only the deleted card, because promoting a
                // reply below changes other rows. Restoring the full thread with the original Ids
                // puts back every ParentId, GroupId, Favorite and Title as it was.
                ReadRows("SELECT * FROM SavedCards WHERE Id=@id OR ParentId=@id", thread, backup.Cards);
                // Only the deleted card's own attachments are backed up, because only those are
                // removed below.
                ReadRows("SELECT * FROM SavedCardAttachments WHERE CardId=@id", id, backup.Attachments);

                long? firstChild = null;
                if (parent == null)
                {
                    // 删起点卡：把第一个子提升为新起点，其余追问改挂到它下面
                    var childObj = Scalar("SELECT MIN(Id) FROM SavedCards WHERE ParentId=@id", id);      // 删除的 id = 父卡
                    if (childObj != null && !(childObj is DBNull)) firstChild = Convert.ToInt64(childObj);
                }

                using var tx = _connection.BeginTransaction();
                // Example: a top card 10 with replies 11 and 12. Deleting 10 makes 11 the new top
                // card, copying 10's group, favorite flag and title onto it, then moves 12 under
                // 11. The call returns (backup, 10, 11).
                if (firstChild != null)
                {
                    // 新起点接管原起点卡的 Group/Favorite/Title
                    Exec(tx, @"UPDATE SavedCards SET ParentId=NULL,
                                   GroupId=(SELECT GroupId FROM SavedCards WHERE Id=@old),
                                   Favorite=(SELECT Favorite FROM SavedCards WHERE Id=@old),
                                   Title=(SELECT Title FROM SavedCards WHERE Id=@old)
                               WHERE Id=@new", id, firstChild.Value);
                    // This runs after the promotion, which has already cleared 11's ParentId, so
                    // it only moves the remaining replies, such as 12, from 10 to 11.
                    Exec(tx, "UPDATE SavedCards SET ParentId=@new WHERE ParentId=@old", id, firstChild.Value);
                }
                // The delete statements use only @old; the 0 is passed for @new, which they do not
                // reference.
                Exec(tx, "DELETE FROM SavedCardAttachments WHERE CardId=@old", id, 0);
                Exec(tx, "DELETE FROM SavedCards WHERE Id=@old", id, 0);

                tx.Commit();
                // The third value is the top card of the thread after the delete. Deleting reply
                // 12 under 10 returns (backup, 10, 10). Deleting a top card with no replies
                // returns null there, as the conversation is gone.
                return (backup, thread, parent == null ? firstChild : (long?)thread);
            }
        }

        /// <summary>这本书最近有过往来的一段对话（起点卡）：按对话里最新一张卡排；没有返回 null。</summary>
        public SavedCard GetLatestConversation(string bookHash)
        {
            // Returns the top-level card whose thread holds the highest Id, meaning the most
            // recent card written in any of that book's conversations, or null when the book has
            // none.
            lock (_lock)
            {
                using var cmd = new SQLiteCommand($@"
                    SELECT {SavedCardColumns} FROM SavedCards s
                    WHERE BookHash=@h AND ParentId IS NULL
                    ORDER BY (SELECT MAX(Id) FROM SavedCards r WHERE r.Id = s.Id OR r.ParentId = s.Id) DESC
                    LIMIT 1", _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                using var r = cmd.ExecuteReader();
                return r.Read() ? ReadSavedCard(r) : null;
            }
        }

        /// <summary>这一页上问过的对话数（起点卡，页码 0 起）。</summary>
        public int CountSavedCardsOnPage(string bookHash, int page)
        {
            // Only top-level cards are counted, so follow-up replies on the same page do not raise
            // the number.
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    "SELECT COUNT(*) FROM SavedCards WHERE BookHash=@h AND Page=@p AND ParentId IS NULL", _connection);
                cmd.Parameters.AddWithValue("@h", bookHash);
                cmd.Parameters.AddWithValue("@p", page);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Reads any card by id, top-level or reply; returns null when no such id exists.
        /// </summary>
        public SavedCard GetSavedCard(long id)
        {
            lock (_lock)
            {
                using var cmd = new SQLiteCommand(
                    $"SELECT {SavedCardColumns} FROM SavedCards WHERE Id=@id", _connection);
                cmd.Parameters.AddWithValue("@id", id);
                using var r = cmd.ExecuteReader();
                return r.Read() ? ReadSavedCard(r) : null;
            }
        }

        object Scalar(string sql, long id)
        {
            using var cmd = new SQLiteCommand(sql, _connection);
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteScalar();
        }

        void Exec(SQLiteTransaction tx, string sql, long oldId, long newId)
        {
            using var cmd = new SQLiteCommand(sql, _connection, tx);
            cmd.Parameters.AddWithValue("@old", oldId);
            cmd.Parameters.AddWithValue("@new", newId);
            cmd.ExecuteNonQuery();
        }
    }
}

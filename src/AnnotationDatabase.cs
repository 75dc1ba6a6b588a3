/*
 * Keeps per-PDF annotation data in a local SQLite file, keyed by the SHA-256 of the file's bytes.
 * It stores a document row, one row per page with ISF strokes and a rotation, an outline row, an
 * append-only log of page changes, and recycled pages. Every public call opens its own connection
 * and disposes it at the end, and multi-statement writes go through InTransaction so they land all
 * or nothing. When a rewrite changes the file's hash, ReassignFile, CopyDocumentTo or
 * ApplyPageEdit carry the rows from the old key to the new one.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Ink;

namespace PdfAnnotator;

/// <summary>
/// 标注库（annotations.db）：按文件内容哈希记下每份 PDF 的笔画与旋转、自定义大纲、页面变动记录和页面回收区。
/// 主键跟着内容走，文件改名、挪位置后标记照样对得上。
/// </summary>
public sealed class AnnotationDatabase : IDisposable
{
    /// <summary>
    /// Built once in the constructor; every Open call makes a fresh connection from it.
    /// </summary>
    private readonly string _connectionString;

    public AnnotationDatabase()
    {
        string databasePath = Path.Combine(AppPaths.DataDir, "annotations.db");
        Directory.CreateDirectory(AppPaths.DataDir);
        // BusyTimeout makes a command wait for a lock held by another connection instead of
        // failing at once.
        _connectionString = "Data Source=" + databasePath + ";Version=3;BusyTimeout=5000;";
        // The schema is created on every construction; IF NOT EXISTS makes this a no-op once the
        // tables exist, and tables that already exist are not altered.
        using var cn = Open();
        using var cmd = new SQLiteCommand(@"
            CREATE TABLE IF NOT EXISTS Documents (
                FileHash TEXT PRIMARY KEY,
                OriginalPath TEXT,
                LastModified INTEGER,
                PageCount INTEGER,
                CreatedAt INTEGER,
                UpdatedAt INTEGER);
            CREATE TABLE IF NOT EXISTS PageAnnotations (
                FileHash TEXT NOT NULL,
                PageIndex INTEGER NOT NULL,
                StrokeData BLOB,
                Rotation INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (FileHash, PageIndex));
            CREATE TABLE IF NOT EXISTS Outlines (
                FileHash TEXT PRIMARY KEY,
                OutlineJson TEXT,
                GenSettingsJson TEXT);
            CREATE TABLE IF NOT EXISTS PageChanges (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FileHash TEXT NOT NULL,
                PageIndex INTEGER NOT NULL,
                Kind TEXT NOT NULL,
                RefIndex INTEGER NOT NULL DEFAULT -1,
                CreatedAt INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS RecycleItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FileHash TEXT NOT NULL,
                PagePdfPath TEXT NOT NULL,
                OriginalPageIndex INTEGER NOT NULL,
                StrokeData BLOB,
                BaseWidth REAL,
                BaseHeight REAL,
                DeletedAt INTEGER NOT NULL);", cn);
        cmd.ExecuteNonQuery();
    }

    private SQLiteConnection Open()
    {
        var cn = new SQLiteConnection(_connectionString);
        cn.Open();
        return cn;
    }

    /// <summary>
    /// Null argument values become DBNull, so a null byte array or string is stored as SQL NULL;
    /// the caller disposes the returned command.
    /// </summary>
    private static SQLiteCommand Cmd(SQLiteConnection cn, SQLiteTransaction? tx, string sql, params (string Name, object? Value)[] args)
    {
        var cmd = new SQLiteCommand(sql, cn, tx);
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Commits only if work returns normally. On any exception it rolls back, swallows a failing
    /// rollback so it cannot hide the first error, and rethrows the original.
    /// </summary>
    private static void InTransaction(SQLiteConnection cn, Action<SQLiteTransaction> work)
    {
        using var tx = cn.BeginTransaction();
        try { work(tx); tx.Commit(); }
        catch { try { tx.Rollback(); } catch { } throw; }
    }

    /// <summary>
    /// Stored times are UTC ticks, and readers rebuild them with DateTimeKind.Utc.
    /// </summary>
    private static long Now => DateTime.UtcNow.Ticks;

    // ---------------- 主键 ----------------

    /// <summary>文件内容的 SHA-256（小写十六进制），用作文档主键。</summary>
    public static string ComputeFileHash(string filePath)
    {
        // ReadWrite and Delete sharing let the hash be taken while another handle has the file
        // open. The whole stream is hashed, so the key changes when any byte changes.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>笔画 → ISF 字节。</summary>
    public static byte[] SerializeStrokes(StrokeCollection strokes)
    {
        using var ms = new MemoryStream();
        strokes.Save(ms);
        return ms.ToArray();
    }

    private static StrokeCollection? DeserializeStrokes(byte[]? data)
    {
        // Null and zero-length data both mean no strokes and give null, which
        // GetAllPageAnnotations turns into an empty collection.
        if (data == null || data.Length == 0) return null;
        using var ms = new MemoryStream(data);
        return new StrokeCollection(ms);
    }

    /// <summary>放开库文件：连接池里的连接全部关掉，之后的调用会重新打开。</summary>
    public static Task CloseDbAsync() => Task.Run(SQLiteConnection.ClearAllPools);

    /// <summary>
    /// Clears every SQLite pool in the process, not only connections made by this instance.
    /// </summary>
    public void Dispose() => SQLiteConnection.ClearAllPools();

    // ---------------- 文档与笔画 ----------------

    public void SaveDocument(string fileHash, string filePath, int pageCount)
    {
        using var cn = Open();
        UpsertDocument(cn, null, fileHash, filePath, pageCount);
    }

    private static void UpsertDocument(SQLiteConnection cn, SQLiteTransaction? tx, string fileHash, string filePath, int pageCount)
    {
        // A missing file records LastModified as 0, which GetDocumentInfo reads back as tick zero.
        long modified = File.Exists(filePath) ? File.GetLastWriteTimeUtc(filePath).Ticks : 0;
        // The upsert keeps CreatedAt from the first insert. Every later save refreshes the path,
        // modification time, page count and UpdatedAt, so a moved file updates OriginalPath.
        using var cmd = Cmd(cn, tx, @"INSERT INTO Documents (FileHash, OriginalPath, LastModified, PageCount, CreatedAt, UpdatedAt)
                VALUES (@h, @p, @m, @n, @t, @t)
                ON CONFLICT(FileHash) DO UPDATE SET OriginalPath = @p, LastModified = @m, PageCount = @n, UpdatedAt = @t",
            ("@h", fileHash), ("@p", filePath), ("@m", modified), ("@n", pageCount), ("@t", Now));
        cmd.ExecuteNonQuery();
    }

    public bool HasDocument(string fileHash)
    {
        using var cn = Open();
        using var cmd = Cmd(cn, null, "SELECT 1 FROM Documents WHERE FileHash = @h", ("@h", fileHash));
        // ExecuteScalar returns null when no row matches.
        return cmd.ExecuteScalar() != null;
    }

    public DocumentInfo? GetDocumentInfo(string fileHash)
    {
        using var cn = Open();
        using var cmd = Cmd(cn, null, "SELECT OriginalPath, LastModified, PageCount, CreatedAt, UpdatedAt FROM Documents WHERE FileHash = @h", ("@h", fileHash));
        using var r = cmd.ExecuteReader();
        // An unknown hash gives null. The numeric columns are read without null checks.
        if (!r.Read()) return null;
        return new DocumentInfo
        {
            FileHash = fileHash,
            OriginalPath = r.IsDBNull(0) ? string.Empty : r.GetString(0),
            LastModified = new DateTime(r.GetInt64(1), DateTimeKind.Utc),
            PageCount = r.GetInt32(2),
            CreatedAt = new DateTime(r.GetInt64(3), DateTimeKind.Utc),
            UpdatedAt = new DateTime(r.GetInt64(4), DateTimeKind.Utc),
        };
    }

    /// <summary>
    /// 整份文档的标注一次写入：登记文档，再用 <paramref name="pages"/> 换掉它原有的全部页面记录
    /// （不在列表里的页 = 已经没有笔画也没有旋转）。
    /// </summary>
    public void SaveDocumentAndAnnotations(string fileHash, string filePath, int pageCount,
        IEnumerable<(int PageIndex, byte[] StrokesData, int Rotation)> pages)
    {
        using var cn = Open();
        // All page rows are deleted and then reinserted in one transaction. A page left out of
        // pages loses its row, and a failure leaves the previous rows intact.
        InTransaction(cn, tx =>
        {
            UpsertDocument(cn, tx, fileHash, filePath, pageCount);
            using (var d = Cmd(cn, tx, "DELETE FROM PageAnnotations WHERE FileHash = @h", ("@h", fileHash)))
                d.ExecuteNonQuery();
            foreach (var (pageIndex, data, rotation) in pages)
                UpsertPage(cn, tx, fileHash, pageIndex, data, rotation);
        });
    }

    private static void UpsertPage(SQLiteConnection cn, SQLiteTransaction? tx, string fileHash, int pageIndex, byte[]? data, int rotation)
    {
        // INSERT OR REPLACE on the (FileHash, PageIndex) key overwrites the whole row, so strokes
        // and rotation are always written together.
        using var cmd = Cmd(cn, tx, "INSERT OR REPLACE INTO PageAnnotations (FileHash, PageIndex, StrokeData, Rotation) VALUES (@h, @i, @s, @r)",
            ("@h", fileHash), ("@i", pageIndex), ("@s", data), ("@r", rotation));
        cmd.ExecuteNonQuery();
    }

    public void SavePageAnnotation(string fileHash, int pageIndex, StrokeCollection strokes, int rotation)
    {
        using var cn = Open();
        // An empty collection is stored as NULL rather than as empty ISF bytes, and HasAnyStrokes
        // skips such rows.
        UpsertPage(cn, null, fileHash, pageIndex, strokes.Count > 0 ? SerializeStrokes(strokes) : null, rotation);
    }

    /// <summary>只换一页的笔画；旋转已写进 PDF，记为 0。</summary>
    public void SaveStrokes(string fileHash, int pageIndex, byte[] strokeData)
    {
        using var cn = Open();
        UpsertPage(cn, null, fileHash, pageIndex, strokeData, 0);
    }

    public Dictionary<int, (byte[] StrokeData, int Rotation)> GetAllPageAnnotationBytes(string fileHash)
    {
        var result = new Dictionary<int, (byte[], int)>();
        using var cn = Open();
        using var cmd = Cmd(cn, null, "SELECT PageIndex, StrokeData, Rotation FROM PageAnnotations WHERE FileHash = @h ORDER BY PageIndex", ("@h", fileHash));
        using var r = cmd.ExecuteReader();
        // The byte array is null for pages saved without strokes, for example a page saved with
        // only a rotation.
        while (r.Read())
            result[r.GetInt32(0)] = (r.IsDBNull(1) ? null : (byte[])r.GetValue(1), r.GetInt32(2));
        return result;
    }

    public Dictionary<int, (StrokeCollection strokes, int rotation)> GetAllPageAnnotations(string fileHash)
    {
        var result = new Dictionary<int, (StrokeCollection, int)>();
        // Pages with NULL data get a new empty collection, so every recorded page maps to a usable
        // collection.
        foreach (var (page, (data, rotation)) in GetAllPageAnnotationBytes(fileHash))
            result[page] = (DeserializeStrokes(data) ?? new StrokeCollection(), rotation);
        return result;
    }

    public bool HasAnyStrokes(string fileHash)
    {
        using var cn = Open();
        // length(NULL) is NULL, so rows with NULL StrokeData never match; only a non-empty blob
        // counts.
        using var cmd = Cmd(cn, null, "SELECT 1 FROM PageAnnotations WHERE FileHash = @h AND length(StrokeData) > 0 LIMIT 1", ("@h", fileHash));
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>库里每一页有记录的页面都没有旋转。</summary>
    public bool AllMarkedPagesAreUnrotated()
    {
        using var cn = Open();
        // The query has no FileHash filter, so it checks the page rows of every document. Rotation
        // % 360 treats 360 or 720 as unrotated, while 90 or -90 are rotated.
        using var cmd = Cmd(cn, null, "SELECT 1 FROM PageAnnotations WHERE Rotation % 360 <> 0 LIMIT 1");
        return cmd.ExecuteScalar() == null;
    }

    // ---------------- 大纲 ----------------

    public string? LoadOutline(string fileHash) => ReadOutlineColumn(fileHash, "OutlineJson");

    public string? LoadOutlineGenSettings(string fileHash) => ReadOutlineColumn(fileHash, "GenSettingsJson");

    private string? ReadOutlineColumn(string fileHash, string column)
    {
        using var cn = Open();
        // The column name is spliced into the SQL, and it only comes from the two literal names
        // passed by LoadOutline and LoadOutlineGenSettings. The as cast yields null both for a
        // missing row and for a NULL column.
        using var cmd = Cmd(cn, null, $"SELECT {column} FROM Outlines WHERE FileHash = @h", ("@h", fileHash));
        return cmd.ExecuteScalar() as string;
    }

    public void SaveOutline(string fileHash, string outlineJson)
    {
        using var cn = Open();
        WriteOutlineColumn(cn, null, fileHash, "OutlineJson", outlineJson);
    }

    public void SaveOutlineGenSettings(string fileHash, string settingsJson)
    {
        using var cn = Open();
        WriteOutlineColumn(cn, null, fileHash, "GenSettingsJson", settingsJson);
    }

    private static void WriteOutlineColumn(SQLiteConnection cn, SQLiteTransaction? tx, string fileHash, string column, string? value)
    {
        // Writing one column either creates the row with the other column NULL or updates only
        // that column, so the outline and its generation settings are saved independently.
        using var cmd = Cmd(cn, tx, $@"INSERT INTO Outlines (FileHash, {column}) VALUES (@h, @v)
                ON CONFLICT(FileHash) DO UPDATE SET {column} = @v", ("@h", fileHash), ("@v", value));
        cmd.ExecuteNonQuery();
    }

    /// <summary>恢复原大纲：删掉自定义大纲（生成条件留着）。</summary>
    public void DeleteOutline(string fileHash)
    {
        using var cn = Open();
        // Sets OutlineJson to NULL instead of deleting the row, so GenSettingsJson survives. For
        // an unknown hash it inserts a row holding only NULLs.
        WriteOutlineColumn(cn, null, fileHash, "OutlineJson", null);
    }

    // ---------------- 页面变动记录 ----------------

    public IReadOnlyList<PageChange> GetPageChanges(string fileHash)
    {
        var list = new List<PageChange>();
        using var cn = Open();
        // Ordering by the autoincrement Id returns changes in the order they were appended.
        using var cmd = Cmd(cn, null, "SELECT PageIndex, Kind, RefIndex, CreatedAt FROM PageChanges WHERE FileHash = @h ORDER BY Id", ("@h", fileHash));
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new PageChange(r.GetInt32(0), r.GetString(1), r.GetInt32(2), r.GetInt64(3)));
        return list;
    }

    public void AppendPageChanges(string fileHash, IEnumerable<PageChange> changes)
    {
        using var cn = Open();
        InTransaction(cn, tx => InsertChanges(cn, tx, fileHash, changes));
    }

    private static void InsertChanges(SQLiteConnection cn, SQLiteTransaction tx, string fileHash, IEnumerable<PageChange> changes)
    {
        foreach (var c in changes)
        {
            // A CreatedAt of 0 means unset and is stamped with the current time. Any other value
            // is kept, so replayed changes keep their original times.
            using var cmd = Cmd(cn, tx, "INSERT INTO PageChanges (FileHash, PageIndex, Kind, RefIndex, CreatedAt) VALUES (@h, @i, @k, @r, @t)",
                ("@h", fileHash), ("@i", c.PageIndex), ("@k", c.Kind), ("@r", c.RefIndex), ("@t", c.CreatedAt != 0 ? c.CreatedAt : Now));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>清掉页码 <paramref name="start"/>..<paramref name="end"/>（含两端）的变动记录，连同另一头落在这段里的移动。</summary>
    public void ClearPageChanges(string fileHash, int start, int end)
    {
        using var cn = Open();
        // Example: start 2 and end 4 delete every change on pages 2 to 4, plus any move whose
        // RefIndex lies in 2..4 even when its PageIndex is outside that range.
        using var cmd = Cmd(cn, null, "DELETE FROM PageChanges WHERE FileHash = @h AND (PageIndex BETWEEN @s AND @e OR (Kind = 'move' AND RefIndex BETWEEN @s AND @e))",
            ("@h", fileHash), ("@s", start), ("@e", end));
        cmd.ExecuteNonQuery();
    }

    // ---------------- 页面回收区 ----------------

    public List<PageRecycleItem> GetRecycleItems(string fileHash)
    {
        var list = new List<PageRecycleItem>();
        using var cn = Open();
        // Newest deletion first, with Id breaking ties between items deleted at the same tick.
        using var cmd = Cmd(cn, null, @"SELECT Id, PagePdfPath, OriginalPageIndex, StrokeData, BaseWidth, BaseHeight, DeletedAt
                FROM RecycleItems WHERE FileHash = @h ORDER BY DeletedAt DESC, Id DESC", ("@h", fileHash));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // DeletedAt is stored as UTC ticks and handed out in local time.
            list.Add(new PageRecycleItem
            {
                Id = r.GetInt64(0),
                PagePdfPath = r.GetString(1),
                OriginalPageIndex = r.GetInt32(2),
                StrokeData = r.IsDBNull(3) ? null : (byte[])r.GetValue(3),
                BaseWidth = r.GetDouble(4),
                BaseHeight = r.GetDouble(5),
                DeletedAt = new DateTime(r.GetInt64(6), DateTimeKind.Utc).ToLocalTime(),
            });
        }
        return list;
    }

    private static void InsertRecycle(SQLiteConnection cn, SQLiteTransaction tx, string fileHash, PageRecycleItem item)
    {
        // DeletedAt is stamped with the current time instead of the item's own value. Id is not
        // written, so the table assigns a new one.
        using var cmd = Cmd(cn, tx, @"INSERT INTO RecycleItems (FileHash, PagePdfPath, OriginalPageIndex, StrokeData, BaseWidth, BaseHeight, DeletedAt)
                VALUES (@h, @p, @i, @s, @w, @ht, @t)",
            ("@h", fileHash), ("@p", item.PagePdfPath), ("@i", item.OriginalPageIndex), ("@s", item.StrokeData),
            ("@w", item.BaseWidth), ("@ht", item.BaseHeight), ("@t", Now));
        cmd.ExecuteNonQuery();
    }

    /// <summary>删掉一条回收记录（它的单页 PDF 由调用方删）。</summary>
    public void DeleteRecycleItem(long id)
    {
        using var cn = Open();
        using var d = Cmd(cn, null, "DELETE FROM RecycleItems WHERE Id = @id", ("@id", id));
        d.ExecuteNonQuery();
    }

    // ---------------- 主键迁移 ----------------

    /// <summary>文件被改写（内容哈希变了）：旧主键下的全部记录挂到新主键上。</summary>
    public void ReassignFile(string oldKey, string newKey)
    {
        if (oldKey == newKey) return;
        using var cn = Open();
        InTransaction(cn, tx =>
        {
            // Rows already under newKey in the three tables keyed by FileHash are dropped first,
            // so the UPDATE below cannot violate their primary keys. PageChanges and RecycleItems
            // have their own Id keys, so rows already under newKey stay there and merge with the
            // moved ones.
            foreach (var table in new[] { "Documents", "PageAnnotations", "Outlines" })
            {
                using var d = Cmd(cn, tx, $"DELETE FROM {table} WHERE FileHash = @n", ("@n", newKey));
                d.ExecuteNonQuery();
            }
            foreach (var table in new[] { "Documents", "PageAnnotations", "Outlines", "PageChanges", "RecycleItems" })
            {
                using var u = Cmd(cn, tx, $"UPDATE {table} SET FileHash = @n WHERE FileHash = @o", ("@n", newKey), ("@o", oldKey));
                u.ExecuteNonQuery();
            }
        });
    }

    /// <summary>
    /// 改写后的文件页序不变：把旧主键的文档、笔画、大纲和变动记录复制到新主键下（旧的留着，备份文件还对得上），
    /// 回收区跟到新主键。
    /// </summary>
    public void CopyDocumentTo(string oldKey, string newKey, string filePath, int pageCount)
    {
        if (oldKey == newKey) return;
        using var cn = Open();
        InTransaction(cn, tx =>
        {
            // Unlike ReassignFile, this copies the old key's rows rather than moving them. The
            // exception is RecycleItems, which are re-keyed, so each recycled page belongs to only
            // one key.
            UpsertDocument(cn, tx, newKey, filePath, pageCount);
            // newKey's page rows and changes are cleared before copying, so a repeated copy
            // replaces rather than duplicates. Outlines relies on INSERT OR REPLACE and leaves
            // newKey's outline untouched when the old key has none. Only pages below pageCount are
            // copied: with pageCount 10, a row for page 12 stays under the old key only.
            foreach (var sql in new[]
            {
                "DELETE FROM PageAnnotations WHERE FileHash = @n",
                "INSERT INTO PageAnnotations (FileHash, PageIndex, StrokeData, Rotation) SELECT @n, PageIndex, StrokeData, Rotation FROM PageAnnotations WHERE FileHash = @o AND PageIndex < @c",
                "INSERT OR REPLACE INTO Outlines (FileHash, OutlineJson, GenSettingsJson) SELECT @n, OutlineJson, GenSettingsJson FROM Outlines WHERE FileHash = @o",
                "DELETE FROM PageChanges WHERE FileHash = @n",
                "INSERT INTO PageChanges (FileHash, PageIndex, Kind, RefIndex, CreatedAt) SELECT @n, PageIndex, Kind, RefIndex, CreatedAt FROM PageChanges WHERE FileHash = @o ORDER BY Id",
                "UPDATE RecycleItems SET FileHash = @n WHERE FileHash = @o",
            })
            {
                using var cmd = Cmd(cn, tx, sql, ("@n", newKey), ("@o", oldKey), ("@c", pageCount));
                cmd.ExecuteNonQuery();
            }
        });
    }

    /// <summary>
    /// 页面管理 / 旋转写入之后的新文件：新主键下写入改写后的笔画（旋转已进 PDF，记 0）、大纲、生成条件和变动记录；
    /// 新删的带标记页进回收区，被放回文档的回收条目删掉，其余回收条目跟到新主键。
    /// </summary>
    public void ApplyPageEdit(string oldKey, string newKey, string filePath, int pageCount,
        IEnumerable<(int Index, byte[] Bytes)> strokes, string? outlineJson, string? genSettingsJson,
        IEnumerable<PageRecycleItem> recycled, IEnumerable<long> consumedRecycleIds, IEnumerable<PageChange> changes)
    {
        using var cn = Open();
        InTransaction(cn, tx =>
        {
            UpsertDocument(cn, tx, newKey, filePath, pageCount);
            // newKey's pages, outline and changes are wiped first, so the arguments fully define
            // them. When oldKey equals newKey this also discards the current rows before they are
            // rewritten. Documents is upserted, not wiped.
            foreach (var table in new[] { "PageAnnotations", "Outlines", "PageChanges" })
            {
                using var d = Cmd(cn, tx, $"DELETE FROM {table} WHERE FileHash = @n", ("@n", newKey));
                d.ExecuteNonQuery();
            }
            foreach (var (index, bytes) in strokes)
                UpsertPage(cn, tx, newKey, index, bytes, 0);
            // A null outline or settings value writes nothing, so after the wipe above newKey
            // simply has no such value.
            if (outlineJson != null) WriteOutlineColumn(cn, tx, newKey, "OutlineJson", outlineJson);
            if (genSettingsJson != null) WriteOutlineColumn(cn, tx, newKey, "GenSettingsJson", genSettingsJson);
            InsertChanges(cn, tx, newKey, changes);
            // Consumed items are deleted before the re-key so they are not carried to newKey.
            // Newly recycled items are inserted last, directly under newKey.
            foreach (long id in consumedRecycleIds)
            {
                using var d = Cmd(cn, tx, "DELETE FROM RecycleItems WHERE Id = @id", ("@id", id));
                d.ExecuteNonQuery();
            }
            using (var u = Cmd(cn, tx, "UPDATE RecycleItems SET FileHash = @n WHERE FileHash = @o", ("@n", newKey), ("@o", oldKey)))
                u.ExecuteNonQuery();
            foreach (var item in recycled)
                InsertRecycle(cn, tx, newKey, item);
        });
    }
}

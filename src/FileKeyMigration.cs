/*
 * Moves learning records from an old document key to a new one when a file's content hash changes.
 * ResolveKey takes the key from AnnotationDatabase.ComputeFileHash. MigrateLearning finds every
 * table in learning.db that has a FileHash or BookHash column and rewrites the matching rows
 * inside one transaction.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace PdfAnnotator;

/// <summary>
/// 文档主键（文件内容哈希）的求取与迁移：文件被改写后主键随之改变，学习库里按主键记的记录要跟过去。
/// </summary>
public static class FileKeyMigration
{
    /// <summary>文件当前的主键；标注库用同一个键。</summary>
    public static string ResolveKey(string filePath, AnnotationDatabase? db) => AnnotationDatabase.ComputeFileHash(filePath);

    /// <summary>
    /// 学习库（learning.db）里旧主键下的记录改挂到新主键：按 FileHash / BookHash 列逐表改写，
    /// 新主键下已有的同键记录保留。学习库不存在时什么都不做。
    /// </summary>
    public static void MigrateLearning(string oldKey, string newKey)
    {
        // An empty key, or a key that has not changed, means there is nothing to move.
        if (string.IsNullOrEmpty(oldKey) || string.IsNullOrEmpty(newKey) || oldKey == newKey) return;
        string db = Path.Combine(AppPaths.DataDir, "learning.db");
        if (!File.Exists(db)) return;

        using var cn = new SQLiteConnection("Data Source=" + db + ";Version=3;BusyTimeout=5000;");
        cn.Open();
        var tables = new List<string>();
        // Table names are collected into a list first, so the reader is closed before any update
        // runs.
        using (var c = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table'", cn))
        using (var r = c.ExecuteReader())
            while (r.Read()) tables.Add(r.GetString(0));

        using var tx = cn.BeginTransaction();
        try
        {
            foreach (string table in tables)
            {
                var columns = new List<string>();
                using (var c = new SQLiteCommand("PRAGMA table_info(\"" + table + "\")", cn, tx))
                using (var r = c.ExecuteReader())
                    while (r.Read()) columns.Add(r.GetString(1));
                foreach (string col in columns)
                {
                    if (col != "FileHash" && col != "BookHash") continue;
                    // OR IGNORE skips any row whose new key would break a unique constraint; that
                    // row stays under the old key and the existing new-key row is kept.
                    using var u = new SQLiteCommand($"UPDATE OR IGNORE \"{table}\" SET \"{col}\" = @new WHERE \"{col}\" = @old", cn, tx);
                    u.Parameters.AddWithValue("@new", newKey);
                    u.Parameters.AddWithValue("@old", oldKey);
                    u.ExecuteNonQuery();
                }
            }
            // Commit happens only after every table has been updated; any failure rolls back all
            // tables and rethrows to the caller.
            tx.Commit();
        }
        catch { try { tx.Rollback(); } catch { } throw; }
    }
}

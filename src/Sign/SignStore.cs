/*
 * Keeps a library of signature and seal images as one PNG per item plus a JSON index in a "sign"
 * folder under the app data directory. The item list is loaded lazily on first use, keeps only
 * entries whose PNG still exists, and is held in a static field shared by every caller. Add and
 * Remove change that list, rewrite the index and then raise Changed. _loadFailed, set when reading
 * the index hits an I/O error, makes the next Add or Remove reload first and stops Save from
 * overwriting the index.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media.Imaging;
using PdfAnnotator;

namespace PdfAnnotator.Sign
{
    /// <summary>签名还是印章。</summary>
    public enum SignKind
    {
        /// <summary>手写签名</summary>
        Signature,
        /// <summary>印章</summary>
        Seal,
    }

    /// <summary>一条签名 / 印章。</summary>
    public sealed class SignItem
    {
        /// <summary>
        /// A new GUID in "N" format (32 hex digits, no dashes) is both the key for Remove and the
        /// image file name.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        public SignKind Kind { get; set; }
        /// <summary>基准宽度（mm）。</summary>
        public double WidthMm { get; set; }
        public System.DateTime Created { get; set; } = System.DateTime.Now;
        /// <summary>
        /// E.g. an Id "ab12…" gives "ab12….png" in the sign folder.
        /// </summary>
        public string FileName => Id + ".png";
    }

    /// <summary>
    /// 签名 / 印章库：数据目录下 sign\index.json + {id}.png。
    /// </summary>
    public static class SignLibrary
    {
        /// <summary>签名默认宽度（mm）。</summary>
        public const double DefaultSignatureWidthMm = 40;
        /// <summary>印章默认宽度（mm）。</summary>
        public const double DefaultSealWidthMm = 42;

        private static string Dir => System.IO.Path.Combine(AppPaths.DataDir, "sign");
        private static string IndexPath => System.IO.Path.Combine(Dir, "index.json");

        private static List<SignItem>? _items;
        private static bool _loadFailed;
        /// <summary>
        /// Loaded on first read; later reads return the same cached list.
        /// </summary>
        public static IReadOnlyList<SignItem> Items => _items ??= Load();
        public static string PathOf(SignItem item) => System.IO.Path.Combine(Dir, item.FileName);

        /// <summary>按种类取默认宽度。</summary>
        public static double DefaultWidthMm(SignKind kind) =>
            kind == SignKind.Seal ? DefaultSealWidthMm : DefaultSignatureWidthMm;

        public static SignItem Add(byte[] png, SignKind kind, double widthMm)
        {
            // The PNG is written before the index, so an index entry never points at an image that
            // was not yet written.
            System.IO.Directory.CreateDirectory(Dir);
            var item = new SignItem { Kind = kind, WidthMm = widthMm };
            System.IO.File.WriteAllBytes(PathOf(item), png);
            // Retries the load after an earlier I/O failure, so the entries already on disk are
            // not lost when the new item is added.
            if (_loadFailed) _items = null;
            (_items ??= Load()).Insert(0, item);
            Save();
            Changed?.Invoke();
            return item;
        }

        public static void Remove(SignItem item)
        {
            if (_loadFailed) _items = null;
            (_items ??= Load()).RemoveAll(i => i.Id == item.Id);
            Save();
            // A failed delete is only logged, because the item is already gone from the index.
            try { System.IO.File.Delete(PathOf(item)); } catch (System.Exception ex) { Logger.Log("[签名] 删除图片失败: " + ex.Message); }
            Changed?.Invoke();
        }

        public static byte[]? ReadPng(SignItem item)
        {
            try { return System.IO.File.ReadAllBytes(PathOf(item)); }
            catch (System.Exception ex) { Logger.Log("[签名] 读图片失败 " + item.Id + ": " + ex.Message); return null; }
        }

        public static BitmapImage? Thumbnail(SignItem item, int decodeWidth)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // Skips WPF's image cache, so a file at a path that was read before is decoded
                // again from disk.
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Only the width is set, so the height scales to keep the aspect ratio.
                bmp.DecodePixelWidth = decodeWidth;
                bmp.UriSource = new System.Uri(PathOf(item));
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch (System.Exception ex) { Logger.Log("[签名] 缩略图失败 " + item.Id + ": " + ex.Message); return null; }
        }

        private static List<SignItem> Load()
        {
            try
            {
                _loadFailed = false;
                if (!System.IO.File.Exists(IndexPath)) return new List<SignItem>();
                // A JSON "null" yields an empty list. A read or parse error also gives an empty
                // library. After a read error Save leaves the index untouched until a later load
                // succeeds; a broken index is written over by the next Save.
                var list = JsonSerializer.Deserialize<List<SignItem>>(System.IO.File.ReadAllText(IndexPath)) ?? new List<SignItem>();
                // Entries whose PNG file is missing are dropped from the list in memory.
                return list.Where(i => System.IO.File.Exists(PathOf(i))).ToList();
            }
            catch (System.Exception ex) { _loadFailed = ex is IOException; Logger.Log("[签名] 读签名库失败: " + ex.Message); return new List<SignItem>(); }
        }

        private static void Save()
        {
            if (_loadFailed) { Logger.Log("[签名] 签名库未读取成功，未保存索引"); return; }
            try
            {
                System.IO.Directory.CreateDirectory(Dir);
                // Writing to a temporary file and then moving it over the index means an
                // interrupted write leaves the previous index whole.
                string tmp = IndexPath + ".tmp";
                System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(_items ?? new List<SignItem>(), new JsonSerializerOptions { WriteIndented = true }));
                System.IO.File.Move(tmp, IndexPath, true);
            }
            catch (System.Exception ex) { Logger.Log("[签名] 保存签名库失败: " + ex.Message); }
        }

        /// <summary>库变化（增加 / 删除）。</summary>
        public static event System.Action? Changed;
    }
}

/*
 * Supplies font bytes to PDFsharp on demand. ResolveTypeface maps a requested family and style to
 * a face file name through TextBoxFont, falling back to the default font if the family is unknown
 * or its file is missing. GetFont then reads that file from the fonts folder once per name and
 * caches the result, including a miss. When the file is a TrueType collection, the first font in
 * it is rebuilt as a standalone font before being returned. FreeTextWriter installs the shared
 * Instance as PDFsharp's global resolver.
 */
using PdfSharp.Fonts;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace PdfAnnotator.Annotations
{
    /// <summary>
    /// 字体交给 PDFsharp 按需取用。
    ///
    /// 字体文件从 TextBoxFont.FontsDir 读取，只有 PDFsharp 实际请求某个字面时
    /// 才读盘，读过的结果按名字缓存。字体集合（.ttc）取出其中第一份字体。
    /// </summary>
    public sealed class CjkFontResolver : IFontResolver
    {
        public static readonly CjkFontResolver Instance = new CjkFontResolver();

        /// <summary>
        /// Face names are compared ignoring case. A null value records a missing file, so that name
        /// never reaches the disk again.
        /// </summary>
        private readonly ConcurrentDictionary<string,byte[]?> _cache =
            new ConcurrentDictionary<string,byte[]?>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 真的有 Bold 字面文件吗？
        ///
        /// 没有就得 faux-bold（见 TextBoxAnnotation.FauxBoldOffsetPoints）。只认
        /// 文件是否存在，换哪个字体都跟着走。
        /// </summary>
        public static bool HasRealBold(string? family)
        {
            var font = TextBoxFont.Find(family) ?? TextBoxFont.Default;
            return font.BoldFile != null
                && File.Exists(Path.Combine(TextBoxFont.FontsDir, font.BoldFile));
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // 收到没在册或文件缺失的字体名时，宁可用 Default 也不崩。
            var font = TextBoxFont.Find(familyName);
            if (font == null || !File.Exists(Path.Combine(TextBoxFont.FontsDir, font.File)))
                font = TextBoxFont.Default;

            // PDFsharp later passes this same face name to GetFont, so the file name chosen here
            // is both the cache key and the path under FontsDir.
            var face = font.FileFor(isBold, isItalic);
            return new FontResolverInfo(face);
        }

        public byte[]? GetFont(string faceName) => _cache.GetOrAdd(faceName, name =>
        {
            var path = Path.Combine(TextBoxFont.FontsDir, name);
            if (!File.Exists(path)) return null;

            var data = File.ReadAllBytes(path);
            // 字体集合是 .ttc，PDFsharp 只接受单份字体，所以抽出第一份。
            return IsCollection(data) ? ExtractFromCollection(data, 0) : data;
        });

        /// <summary>
        /// Checks for the "ttcf" tag at the start of the data; the length test guards the header
        /// reads that follow.
        /// </summary>
        private static bool IsCollection(byte[] b) =>
            b.Length > 12 && b[0] == (byte)'t' && b[1] == (byte)'t' && b[2] == (byte)'c' && b[3] == (byte)'f';

        // ── 字体集合 → 单份字体 ──────────────────────────────────────────
        // 复制表目录和各表数据，并把表目录里的偏移改写成新文件里的位置。

        private static uint U32(byte[] b, int o) =>
            (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

        private static ushort U16(byte[] b, int o) => (ushort)(b[o] << 8 | b[o + 1]);

        private static void W32(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        /// <summary>
        /// Reads the number of fonts at offset 8 and this font's table-directory start from the
        /// offset list at 12. The copied header is 12 bytes plus 16 per table record. Each table is
        /// padded to a 4-byte boundary, so a 10-byte table takes 12. Each record's offset is
        /// rewritten to point into the output array instead of the collection.
        /// </summary>
        internal static byte[] ExtractFromCollection(byte[] ttc, int index)
        {
            if (index >= U32(ttc, 8)) throw new ArgumentOutOfRangeException(nameof(index));
            var fontStart = (int)U32(ttc, 12 + 4 * index);
            var numTables = U16(ttc, fontStart + 4);

            var pos = 12 + 16 * numTables;
            long total = pos;
            for (var i = 0; i < numTables; i++)
            {
                var length = U32(ttc, fontStart + 12 + 16 * i + 12);
                total += (length + 3u) & 0xFFFFFFFCu;
            }

            var output = new byte[total];
            Buffer.BlockCopy(ttc, fontStart, output, 0, pos);

            var write = pos;
            for (var i = 0; i < numTables; i++)
            {
                var entry = 12 + 16 * i;
                var offset = (int)U32(ttc, fontStart + entry + 8);
                var length = (int)U32(ttc, fontStart + entry + 12);
                Buffer.BlockCopy(ttc, offset, output, write, length);
                W32(output, entry + 8, (uint)write);
                write += (length + 3) & ~3;
            }
            return output;
        }
    }
}

/*
 * Wraps PDFsharp to open, create and save documents, edit page content streams and resources, and
 * turn images into full-page PDFs. Every document returned here passes through Configure.
 * OpenForModify falls back to copying pages from an import-mode open when modify mode throws. Page
 * content can be read as concatenated decoded bytes, replaced by one Flate stream, or extended
 * with ASCII operator streams whose resources get unique names from AddResource. CreateImage picks
 * a JPEG passthrough, 1-bit, gray or RGB-plus-soft-mask encoding, and AddImagePage stretches that
 * XObject over a new page's MediaBox.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator;

/// <summary>
/// PDFsharp 相关的辅助方法：打开/新建文档、向页面追加内容流与资源、
/// 读写页面内容流、以及把整页图片写成 PDF。
/// </summary>
internal static class PdfSharpUtil
{
    public static PdfDocument NewDocument()
    {
        // New documents get the same options as opened ones, so content written later behaves the
        // same either way.
        var doc = new PdfDocument();
        Configure(doc);
        return doc;
    }

    private static void Configure(PdfDocument doc)
    {
        // 不压缩内容流。
        doc.Options.CompressContentStreams = false;
    }

    /// <summary>以"可修改"方式打开 PDF。</summary>
    /// <remarks>
    /// 带有结构问题的 PDF 以修改方式打开时 PDFsharp 可能抛出异常。
    /// 这种情况下退一步：以 Import 模式打开、把各页复制进新文档——
    /// 书签/文档级信息可能丢失，但不会整个流程报错。
    /// </remarks>
    public static PdfDocument OpenForModify(string path, Action<string>? log = null)
    {
        try
        {
            using var fs = OpenShared(path);
            var doc = PdfReader.Open(fs, PdfDocumentOpenMode.Modify);
            Configure(doc);
            return doc;
        }
        catch (Exception ex)
        {
            // Any exception from modify mode lands here, including a missing file; the import
            // attempt alone decides whether to recover.
            PdfDocument relaxed;
            try
            {
                // 导入方式也打不开时，抛出最初的异常。
                relaxed = OpenForImport(path);
            }
            catch
            {
                throw ex;
            }

            log?.Invoke($"[PDF] 无法以修改方式打开（{ex.Message}），改为导入各页生成新文档，书签等文档级内容不保留");
            // The import-mode source is disposed once its pages are added; AddPage copies each
            // page into the new document.
            using (relaxed)
            {
                var doc = NewDocument();
                foreach (var page in relaxed.Pages)
                {
                    doc.AddPage(page);
                }

                return doc;
            }
        }
    }

    /// <summary>
    /// Same as the first branch of OpenForModify, but with no fallback, so any open error reaches
    /// the caller.
    /// </summary>
    public static PdfDocument OpenForModifyStrict(string path)
    {
        using var fs = OpenShared(path);
        var doc = PdfReader.Open(fs, PdfDocumentOpenMode.Modify);
        Configure(doc);
        return doc;
    }

    /// <summary>
    /// 文档的 AcroForm 是否声明了签名（/SigFlags 的第 1 位）。
    /// </summary>
    public static bool HasSignatures(PdfDocument doc)
    {
        var acroForm = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm");
        // A missing /SigFlags reads as 0, giving false; for example, SigFlags 3 gives 3 & 1 = 1
        // (true), while 2 gives false.
        return acroForm != null && (acroForm.Elements.GetInteger("/SigFlags") & 1) != 0;
    }

    public static PdfDocument OpenForImport(string path)
    {
        using var fs = OpenShared(path);
        return PdfReader.Open(fs, PdfDocumentOpenMode.Import);
    }

    /// <summary>
    /// 只读打开文件，同时允许其他句柄读、写和删除该文件。
    /// </summary>
    private static FileStream OpenShared(string path)
    {
        // Sharing write and delete lets the file stay usable by other programs while it is open
        // here.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    #region 页面内容流 / 资源

    /// <summary>在页面内容前面追加操作符（画在页面最底下）。</summary>
    public static void PrependContent(PdfPage page, string operators)
    {
        // The operators get their own new stream at the front of /Contents. Encoding.ASCII turns
        // any non-ASCII character into '?', so operator text must be pure ASCII.
        var dict = page.Contents.PrependContent();
        dict.CreateStream(System.Text.Encoding.ASCII.GetBytes(operators));
    }

    /// <summary>在页面内容后面追加操作符（画在页面最上面）。</summary>
    public static void AppendContent(PdfPage page, string operators)
    {
        var dict = page.Contents.AppendContent();
        dict.CreateStream(System.Text.Encoding.ASCII.GetBytes(operators));
    }

    public static string AddExtGState(PdfPage page, PdfDictionary gs)
    {
        // Names come out as XGs1, XGs2 and so on, the lowest free index in /ExtGState.
        return AddResource(page, "/ExtGState", "XGs", gs);
    }

    public static string AddXObject(PdfPage page, PdfDictionary xobject)
    {
        // Names come out as DeftIm1, DeftIm2 and so on inside /XObject.
        return AddResource(page, "/XObject", "DeftIm", xobject);
    }

    /// <summary>
    /// 读出页面的内容流原始字节（多个流按规定用换行拼接）。
    /// Contents 不是数组、也不是可读的流时返回 null。
    /// </summary>
    public static byte[]? ReadPageContent(PdfPage page)
    {
        var streams = new List<byte[]>();
        // /Contents may be an indirect reference, so it is resolved one level before its type is
        // checked.
        PdfItem? contents = page.Elements["/Contents"];
        if (contents is PdfReference reference)
        {
            contents = reference.Value;
        }

        if (contents is PdfArray array)
        {
            for (int i = 0; i < array.Elements.Count; i++)
            {
                // One array entry that is not a stream makes the whole result null instead of
                // returning partial content.
                var part = array.Elements.GetDictionary(i);
                if (part?.Stream == null)
                {
                    return null;
                }

                // UnfilteredValue gives decoded bytes, so callers see plain operators whatever
                // filters the file used.
                streams.Add(part.Stream.UnfilteredValue);
            }
        }
        else if (contents is PdfDictionary dictionary && dictionary.Stream != null)
        {
            streams.Add(dictionary.Stream.UnfilteredValue);
        }
        else
        {
            return null;
        }

        var ms = new List<byte>();
        foreach (var part in streams)
        {
            ms.AddRange(part);
            // A newline after each stream keeps tokens at stream boundaries apart; streams "q" and
            // "Q" become "q\nQ\n".
            ms.Add((byte)'\n');
        }

        return ms.ToArray();
    }

    /// <summary>
    /// 把页面的内容流换成一个新的 Flate 压缩流（旧内容原样作废）。
    /// </summary>
    public static void ReplacePageContent(PdfPage page, byte[] content)
    {
        var dict = new PdfDictionary(page.Owner);
        SetFlateStream(dict, content);
        page.Owner.Internals.AddObject(dict);
        // /Contents now points only at the new stream; the old streams are left in the file, just
        // no longer referenced from this page.
        page.Elements["/Contents"] = dict.Reference;
    }

    /// <summary>
    /// 返回一个 "页面资源里 /XObject 子资源的名字 → 类型" 的查询函数
    /// （Image 为 3，Form 为 5，其他为 0），用于判断 Do 作用在 Form XObject 还是 Image 上。
    /// </summary>
    public static Func<string, int> XObjectTypeLookup(PdfPage page)
    {
        PdfDictionary? xobjects = null;
        // Resources can be inherited, so the walk goes from the page up the /Parent chain. It
        // stops at the first node that has /Resources; if that node has no /XObject, the lookup
        // returns 0 for every name.
        for (PdfDictionary? node = page; node != null; node = node.Elements.GetDictionary("/Parent"))
        {
            var resources = node.Elements.GetDictionary("/Resources");
            if (resources == null)
            {
                continue;
            }

            xobjects = resources.Elements.GetDictionary("/XObject");
            break;
        }

        return name =>
        {
            // Names arrive without the slash; "Im1" is looked up as "/Im1". Unknown names give 0.
            var dict = xobjects?.Elements.GetDictionary("/" + name);
            return dict?.Elements.GetName("/Subtype") switch
            {
                "/Image" => 3,
                "/Form" => 5,
                _ => 0
            };
        };
    }

    /// <summary>
    /// 把资源对象加入页面资源字典的指定类别，返回资源名称（不带斜杠，如 "XGs1"）。
    /// 对象尚未登记到文档时先登记，再以间接引用写入资源字典。
    /// </summary>
    internal static string AddResource(PdfPage page, string category, string prefix, PdfDictionary obj)
    {
        var resources = page.Resources;
        var categoryDict = resources.Elements.GetDictionary(category);
        if (categoryDict == null)
        {
            categoryDict = new PdfDictionary(page.Owner);
            resources.Elements[category] = categoryDict;
        }

        // Picks the lowest unused index: with /XGs1 and /XGs2 present the result is XGs3, and a
        // gap such as a missing XGs1 is reused first.
        int i = 1;
        while (categoryDict.Elements.ContainsKey($"/{prefix}{i}"))
        {
            i++;
        }

        var name = $"{prefix}{i}";
        // The resource entry must be an indirect reference, so an unregistered object is added to
        // the document first. Adding the same object again yields a second name pointing at the
        // same reference.
        if (obj.Reference == null)
        {
            page.Owner.Internals.AddObject(obj);
        }

        categoryDict.Elements["/" + name] = obj.Reference;
        return name;
    }

    #endregion

    #region 坐标

    /// <summary>把数值格式化为内容流里使用的数字文本。</summary>
    public static string Num(double v)
    {
        // 保留 4 位小数；NaN/无穷按 0 处理，"-0" 写成 "0"。
        if (double.IsNaN(v) || double.IsInfinity(v))
        {
            v = 0;
        }

        // 1.23456 gives "1.2346" and 2.0 gives "2"; -0.00001 rounds to negative zero, which
        // formats as "-0" and is then rewritten to "0".
        var text = Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    /// <summary>页面裁剪框（显示区域）的左下/右上坐标，单位 pt。</summary>
    public static (double left, double bottom, double right, double top) CropBox(PdfPage page)
    {
        // Min/Max make left < right and bottom < top even when the box was stored with its corners
        // reversed.
        var rect = page.HasCropBox ? page.CropBox : page.MediaBox;
        return (
            Math.Min(rect.X1, rect.X2),
            Math.Min(rect.Y1, rect.Y2),
            Math.Max(rect.X1, rect.X2),
            Math.Max(rect.Y1, rect.Y2));
    }

    public static int NormalizeRotation(int r)
    {
        // C# % keeps the sign, so -90 stays -90 and becomes 270; 450 becomes 90.
        r %= 360;
        return r < 0 ? r + 360 : r;
    }
    #endregion

    #region 图片（扫描件整页 PDF 用）

    public sealed record PdfImage(PdfDictionary XObject, int PixelWidth, int PixelHeight);

    internal static void SetFlateStream(PdfDictionary dict, byte[] raw)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the inner block disposes the zlib stream, which flushes
        // the final compressed bytes before ToArray.
        using (var flate = new ZLibStream(ms, CompressionLevel.Optimal, true)) // PDF 要求带 zlib 头
        {
            flate.Write(raw, 0, raw.Length);
        }

        // The bytes passed to CreateStream are already compressed, so /FlateDecode tells readers
        // how to decode them.
        dict.Elements["/Filter"] = new PdfName("/FlateDecode");
        dict.CreateStream(ms.ToArray());
    }

    /// <summary>把图片编码数据做成图片 XObject（自动处理灰度/JPEG/透明度）。</summary>
    public static PdfImage CreateImage(PdfDocument doc, byte[] data)
    {
        BitmapFrame frame;
        using (var ms = new MemoryStream(data, false))
        {
            // OnLoad decodes the pixels right away, so the frame stays usable after ms is
            // disposed. Only the first frame of a multi-frame image is used.
            frame = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        }

        int width = frame.PixelWidth;
        int height = frame.PixelHeight;
        var dict = new PdfDictionary(doc);
        dict.Elements["/Type"] = new PdfName("/XObject");
        dict.Elements["/Subtype"] = new PdfName("/Image");
        dict.Elements["/Width"] = new PdfInteger(width);
        dict.Elements["/Height"] = new PdfInteger(height);
        // Default depth; the 1-bit branch overrides it.
        dict.Elements["/BitsPerComponent"] = new PdfInteger(8);

        var format = frame.Format;
        bool isGray =
            format == PixelFormats.Gray8 || format == PixelFormats.Gray16 ||
            format == PixelFormats.Gray32Float || format == PixelFormats.Gray4 ||
            format == PixelFormats.Gray2 || format == PixelFormats.BlackWhite;

        // FF D8 FF is the JPEG start marker. JPEGs in other pixel formats, such as CMYK, fall
        // through to the later branches and are re-encoded.
        if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF &&
            (format == PixelFormats.Gray8 || format == PixelFormats.Bgr24 || format == PixelFormats.Bgr32 || format == PixelFormats.Rgb24))
        {
            // 原始就是 JPEG 且像素格式可映射——直接嵌入，不重新编码。
            dict.Elements["/ColorSpace"] = new PdfName(format == PixelFormats.Gray8 ? "/DeviceGray" : "/DeviceRGB");
            dict.Elements["/Filter"] = new PdfName("/DCTDecode");
            dict.CreateStream(data);
        }
        else if (format == PixelFormats.BlackWhite)
        {
            // 单色位图：每像素 1 位，每行按字节补齐，正好对上 PDF 的 1 位灰度图像格式。
            int stride = (width + 7) / 8;
            // Width 10 gives stride 2, so each row has 6 padding bits, matching PDF's row-aligned
            // 1-bit layout.
            var pixels = new byte[stride * height];
            frame.CopyPixels(pixels, stride, 0);
            dict.Elements["/ColorSpace"] = new PdfName("/DeviceGray");
            dict.Elements["/BitsPerComponent"] = new PdfInteger(1);
            SetFlateStream(dict, pixels);
        }
        else if (isGray)
        {
            var gray = new FormatConvertedBitmap(frame, PixelFormats.Gray8, null, 0);
            // Gray8 uses one byte per pixel, so width is used as the stride and rows carry no
            // padding.
            var pixels = new byte[width * height];
            gray.CopyPixels(pixels, width, 0);
            dict.Elements["/ColorSpace"] = new PdfName("/DeviceGray");
            SetFlateStream(dict, pixels);
        }
        else
        {
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            var input = new byte[width * height * 4];
            bgra.CopyPixels(input, width * 4, 0);
            var rgb = new byte[width * height * 3];
            var alpha = new byte[width * height];
            bool hasAlpha = false;
            // Splits each BGRA pixel into RGB bytes in PDF order plus a separate alpha plane; one
            // non-opaque pixel is enough to need a soft mask.
            for (int i = 0, j = 0, k = 0; i < input.Length; i += 4, j += 3, k++)
            {
                rgb[j] = input[i + 2];
                rgb[j + 1] = input[i + 1];
                rgb[j + 2] = input[i];
                alpha[k] = input[i + 3];
                if (alpha[k] != 255)
                {
                    hasAlpha = true;
                }
            }

            dict.Elements["/ColorSpace"] = new PdfName("/DeviceRGB");
            SetFlateStream(dict, rgb);
            if (hasAlpha)
            {
                var smask = new PdfDictionary(doc);
                smask.Elements["/Type"] = new PdfName("/XObject");
                smask.Elements["/Subtype"] = new PdfName("/Image");
                smask.Elements["/Width"] = new PdfInteger(width);
                smask.Elements["/Height"] = new PdfInteger(height);
                smask.Elements["/BitsPerComponent"] = new PdfInteger(8);
                smask.Elements["/ColorSpace"] = new PdfName("/DeviceGray");
                SetFlateStream(smask, alpha);
                doc.Internals.AddObject(smask);
                // The mask is registered before the image and attached as an indirect /SMask, so
                // fully opaque images carry no mask at all.
                dict.Elements["/SMask"] = smask.Reference;
            }
        }

        doc.Internals.AddObject(dict);
        return new PdfImage(dict, width, height);
    }

    /// <summary>
    /// 添加一张铺满整页的图片页。
    /// 多页请循环调用，共享同一个 PdfImage。
    /// </summary>
    public static PdfPage AddImagePage(PdfDocument doc, PdfImage image, double widthPt, double heightPt)
    {
        var page = doc.AddPage();
        page.MediaBox = new PdfRectangle(new XRect(0, 0, widthPt, heightPt));
        var name = AddResource(page, "/XObject", "Im", image.XObject);
        // The cm maps the image's unit square onto the whole page, and q/Q keep the change local;
        // a 595×842 page yields "q 595 0 0 842 0 0 cm /Im1 Do Q".
        AppendContent(page, $"q {Num(widthPt)} 0 0 {Num(heightPt)} 0 0 cm /{name} Do Q\n");
        return page;
    }

    public static PdfPage AddImagePage(PdfDocument doc, byte[] image, double widthPt, double heightPt)
    {
        // Each call makes a new image XObject; to reuse one image on several pages, call the
        // PdfImage overload instead.
        return AddImagePage(doc, CreateImage(doc, image), widthPt, heightPt);
    }

    /// <summary>把一组"整页图片"写成 PDF（扫描件转换用）。</summary>
    public static void WriteImagePages(string path, IEnumerable<(byte[] image, double widthPt, double heightPt)> pages)
    {
        // Pages are added in enumeration order, and the document is disposed only after Save has
        // written it.
        using var doc = NewDocument();
        foreach (var (image, widthPt, heightPt) in pages)
        {
            AddImagePage(doc, image, widthPt, heightPt);
        }

        doc.Save(path);
    }

    #endregion
}

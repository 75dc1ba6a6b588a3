using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;

namespace PdfAnnotator;

/// <summary>基于 Windows 内置 OCR（Windows.Media.Ocr）的文字识别。
/// 系统自带、离线。引擎建不起来（没有可用的 OCR 语言包）时
/// IsAvailable 为假。</summary>
public class WindowsOcrService : IDisposable
{
    /// <summary>
    /// Null whenever no language could be used or creation threw; every public method checks it.
    /// </summary>
    private readonly OcrEngine? _engine;

    /// <summary>引擎可用（装有 OCR 语言包）</summary>
    public bool IsAvailable => _engine != null;

    public WindowsOcrService()
    {
        try
        {
            // Returns null rather than throwing when no profile language has an OCR pack.
            _engine = OcrEngine.TryCreateFromUserProfileLanguages();
            // 用户语言建不出引擎时，显式指定中文再试一次，再不行试英文
            if (_engine == null
                && OcrEngine.IsLanguageSupported(new Language("zh-Hans")))
            {
                _engine = OcrEngine.TryCreateFromLanguage(new Language("zh-Hans"));
            }
            if (_engine == null
                && OcrEngine.IsLanguageSupported(new Language("en")))
            {
                _engine = OcrEngine.TryCreateFromLanguage(new Language("en"));
            }
            if (_engine == null)
            {
                Logger.Log("[OCR] Windows OCR 无可用语言包，跳过快速首遍识别");
            }
            else
            {
                Logger.Log($"[OCR] Windows OCR 快速引擎就绪 (语言: {_engine.RecognizerLanguage.DisplayName})");
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"[OCR] Windows OCR 初始化失败: {ex.Message}");
            // Keeps the service usable as unavailable instead of letting the constructor throw.
            _engine = null;
        }
    }

    /// <summary>
    /// 识别一张页面图片。bgra 是 B8G8R8A8 像素，
    /// scale 是渲染倍数：像素坐标 ÷ scale 换回 PDF 坐标系。
    /// 同时给出 LineStart（一行的第一个词）。
    /// </summary>
    public async Task<List<OcrWord>> RecognizeAsync(
        byte[] bgra, int width, int height, double scale)
    {
        var words = new List<OcrWord>();
        if (_engine == null || width <= 0 || height <= 0)
        {
            return words;
        }
        // 引擎对单边有上限，超了就不识别
        if (width > OcrEngine.MaxImageDimension || height > OcrEngine.MaxImageDimension)
        {
            return words;
        }
        try
        {
            // The buffer must hold width × height × 4 bytes for Bgra8; CreateCopyFromBuffer copies
            // it, so the caller's array is not retained.
            var buffer = CryptographicBuffer.CreateFromByteArray(bgra);
            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
                buffer, BitmapPixelFormat.Bgra8, width, height);
            OcrResult result = await _engine.RecognizeAsync(bitmap);
            foreach (OcrLine line in result.Lines)
            {
                // Resets per line so only the first kept word of each line is marked.
                bool lineStart = true;
                foreach (Windows.Media.Ocr.OcrWord word in line.Words)
                {
                    if (string.IsNullOrWhiteSpace(word.Text))
                    {
                        // Skipped before lineStart is cleared, so a blank leading token does not
                        // steal the line start.
                        continue;
                    }
                    var r = word.BoundingRect;
                    words.Add(new OcrWord
                    {
                        Text = word.Text,
                        X = r.X / scale,
                        Y = r.Y / scale,
                        W = r.Width / scale,
                        H = r.Height / scale,
                        LineStart = lineStart
                    });
                    lineStart = false;
                }
            }
        }
        catch (Exception ex)
        {
            // 识别失败只记日志，返回已经得到的结果
            Logger.Log($"[OCR] Windows OCR 识别失败: {ex.Message}");
        }
        // A failure midway still returns the words gathered so far, possibly an empty list.
        return words;
    }

    /// <summary>
    /// The engine holds nothing this class releases; Dispose exists only to satisfy IDisposable.
    /// </summary>
    public void Dispose()
    {
    }
}

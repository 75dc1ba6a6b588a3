/*
 * Estimates the size of a request. Text is counted per UTF-16 char, split into CJK and other
 * chars. Images are sized from their decoded pixel dimensions with a tile formula.
 * EstimateMessages adds both, plus a fixed overhead per message, and Format shortens the total for
 * display.
 */
using System.Collections.Generic;
using System.IO;

namespace PdfAnnotator.Learning;

/// <summary>
/// 粗略的 token 估算，用于发送前显示和判断是否超出上下文。
/// 不同模型的分词器各不相同，这里只取量级：中日韩字符约 0.8 token/字，
/// 拉丁字符约 0.25 token/字符，图片按 OpenAI 的瓦片计算近似。
/// </summary>
public static class TokenEstimator
{
    /// <summary>
    /// Added once for the system prompt and once for each turn.
    /// </summary>
    private const int PerMessageOverhead = 4;
    private const int UnknownImageTokens = 800;

    public static int EstimateText(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        double cjk = 0, other = 0;
        foreach (var c in s)
        {
            if (IsCjk(c)) cjk++;
            else other++;
        }
        // For example, "你好abcd" gives 2 × 0.8 + 4 / 4 = 2.6, which rounds up to 3.
        return (int)System.Math.Ceiling(cjk * 0.8 + other / 4.0);
    }

    /// <summary>OpenAI 高细节模式：先缩到 2048 内，再缩到短边 768，按 512 瓦片计价。</summary>
    public static int EstimateImage(byte[] data)
    {
        try
        {
            using var ms = new MemoryStream(data);
            var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(ms,
                System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
            double w = frame.PixelWidth, h = frame.PixelHeight;
            if (w <= 0 || h <= 0) return UnknownImageTokens;

            // Worked example for 4000 × 3000: the first step scales by 0.512 to 2048 × 1536. The
            // second step scales by 0.5 to 1024 × 768. That is 2 × 2 tiles, so 85 + 170 × 4 = 765.
            double scale = System.Math.Min(1, 2048.0 / System.Math.Max(w, h));
            w *= scale; h *= scale;
            // Min(1, …) means small images are never enlarged in either step.
            scale = System.Math.Min(1, 768.0 / System.Math.Min(w, h));
            w *= scale; h *= scale;

            int tiles = (int)(System.Math.Ceiling(w / 512) * System.Math.Ceiling(h / 512));
            return 85 + 170 * tiles;
        }
        catch
        {
            // Bytes that fail to decode get the fixed 800-token guess.
            return UnknownImageTokens;
        }
    }

    /// <summary>一次请求的总量 = 系统提示 + 所有轮次（含附带的图片）。</summary>
    public static int EstimateMessages(string? systemPrompt,
        IReadOnlyList<LlmClient.ChatTurn> turns)
    {
        int total = string.IsNullOrEmpty(systemPrompt) ? 0 : EstimateText(systemPrompt) + PerMessageOverhead;
        foreach (var t in turns)
        {
            total += EstimateText(t.Content) + PerMessageOverhead;
            if (t.Images != null)
                foreach (var img in t.Images)
                    total += EstimateImage(img);
        }
        return total;
    }

    public static string Format(int n) =>
        n >= 1000 ? (n / 1000.0).ToString(n < 10000 ? "0.#" : "0") + "k" : n.ToString();

    /// <summary>
    /// The check works per char, so a surrogate pair counts as two other chars.
    /// </summary>
    private static bool IsCjk(char c) =>
        c >= 0x4E00 && c <= 0x9FFF ||   // CJK 统一汉字
        c >= 0x3400 && c <= 0x4DBF ||   // 扩展 A
        c >= 0x3000 && c <= 0x303F ||   // CJK 标点
        c >= 0xFF00 && c <= 0xFFEF ||   // 全角
        c >= 0x3040 && c <= 0x30FF ||   // 假名
        c >= 0xAC00 && c <= 0xD7AF;     // 韩文
}

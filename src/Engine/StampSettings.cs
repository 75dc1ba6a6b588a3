/*
 * Holds six header/footer slot texts, margins in points, a page range and watermark options, and
 * round-trips them through System.Text.Json. The JsonIgnore properties are derived views that tell
 * callers what is actually configured. IsPageNumbersOnly depends on PageStamper's token pattern
 * and token classification.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace PdfAnnotator.Engine;

/// <summary>頁首／頁尾與浮水印的設定（可存成 JSON）。</summary>
public sealed class StampSettings
{
    static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

    public string HeaderLeft { get; set; } = "";
    public string HeaderCenter { get; set; } = "";
    public string HeaderRight { get; set; } = "";
    public string FooterLeft { get; set; } = "";
    public string FooterCenter { get; set; } = "";
    public string FooterRight { get; set; } = "";
    public string Font { get; set; } = "Microsoft YaHei";
    public double FontSize { get; set; } = 9d;
    public uint Color { get; set; } = 5855577u;
    public double TopMargin { get; set; } = 28.34645669291339;       // 10 mm
    public double BottomMargin { get; set; } = 28.34645669291339;    // 10 mm
    public double SideMargin { get; set; } = 56.69291338582678;      // 20 mm
    public string PageRange { get; set; } = "";                      // 空 = 全部
    public int StartNumber { get; set; } = 1;
    public bool Mirror { get; set; }

    public bool WatermarkOn { get; set; }
    public bool WatermarkIsImage { get; set; }
    public string WatermarkText { get; set; } = "";
    public string WatermarkImagePath { get; set; } = "";
    /// <summary>
    /// Only the image path is saved, so after FromJson an image watermark reports HasWatermark
    /// false until the bytes are loaded again.
    /// </summary>
    [JsonIgnore]
    public byte[]? WatermarkImageData { get; set; }
    public string WatermarkFont { get; set; } = "Microsoft YaHei";
    public double WatermarkFontSize { get; set; } = 54d;
    public uint WatermarkColor { get; set; } = 8421504u;
    public double WatermarkOpacity { get; set; } = 0.2;
    public double WatermarkAngle { get; set; } = 45d;
    public double WatermarkImageScale { get; set; } = 0.4;
    public bool WatermarkTiled { get; set; }
    public bool WatermarkBehind { get; set; }

    [JsonIgnore]
    public IEnumerable<string> Slots => new[] { HeaderLeft, HeaderCenter, HeaderRight, FooterLeft, FooterCenter, FooterRight };

    [JsonIgnore]
    public bool HasHeaderFooter => Slots.Any(s => !string.IsNullOrWhiteSpace(s));

    [JsonIgnore]
    public bool HasWatermark => WatermarkOn && (WatermarkIsImage
        ? WatermarkImageData is { Length: > 0 }
        : !string.IsNullOrWhiteSpace(WatermarkText));

    [JsonIgnore]
    public bool IsEmpty => !HasHeaderFooter && !HasWatermark;

    /// <summary>只有頁碼（每個欄位都含頁碼、只用頁碼／總頁數、其餘字元不超過 8 個）。</summary>
    [JsonIgnore]
    public bool IsPageNumbersOnly
    {
        get
        {
            if (HasWatermark) return false;
            // Blank slots are skipped, so with no watermark and all slots blank the property is
            // true.
            foreach (var slot in Slots.Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                var kinds = PageStamper.TokenPattern.Matches(slot).Select(m => PageStamper.TokenKind(m.Groups[1].Value)).ToList();
                // Each non-blank slot needs at least one page token, no token other than page or
                // pages, and at most 8 non-whitespace characters once tokens are removed.
                if (!kinds.Contains("page")) return false;
                if (kinds.Any(t => t is not ("page" or "pages"))) return false;
                if (PageStamper.TokenPattern.Replace(slot, "").Count(c => !char.IsWhiteSpace(c)) > 8) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Shallow copy: strings are immutable, but WatermarkImageData stays the same array in both
    /// copies.
    /// </summary>
    public StampSettings Clone() => (StampSettings)MemberwiseClone();

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static StampSettings? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Blank or malformed input yields null instead of throwing, and properties missing from
        // the JSON keep their initializer defaults.
        try { return JsonSerializer.Deserialize<StampSettings>(json); }
        catch { return null; }
    }
}

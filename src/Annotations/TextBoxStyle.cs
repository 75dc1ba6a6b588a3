/*
 * Holds the formatting that travels in a text box's JSON payload; JsonIgnore keeps DocumentFonts
 * out of that serialization.
 */
namespace PdfAnnotator.Annotations;

/// <summary>テキストボックス注釈の書式。</summary>
public sealed class TextBoxStyle {
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    /// <summary>0: 左揃え、1: 中央揃え、2: 右揃え。</summary>
    public int Align { get; set; }
    public bool Fill { get; set; }
    public bool Border { get; set; }
    public bool Underline { get; set; }
    public bool Strike { get; set; }
    /// <summary>1: 上付き、-1: 下付き、0: なし。</summary>
    public int Script { get; set; }
    /// <summary>行間の倍率。</summary>
    public double LineSpacing { get; set; } = 1;
    /// <summary>字間（pt）。</summary>
    public double CharSpacing { get; set; }
    public bool AutoWrap { get; set; }

    /// <summary>文書自身のフォント（ファミリ名, 表示名）。書式バーのフォント一覧の先頭に並ぶ。保存しない。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<(string Family, string Name)> DocumentFonts { get; set; } = new();

    /// <summary>
    /// This is a memberwise copy, so the clone shares the same DocumentFonts list, while every
    /// other member is a value or a string.
    /// </summary>
    public TextBoxStyle Clone() => (TextBoxStyle)MemberwiseClone();

    public string FontFamily { get; set; } = "Microsoft YaHei";
    public double FontSize { get; set; } = 12;
    public string Color { get; set; } = "#D32F2F";
}

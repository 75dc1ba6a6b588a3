namespace PdfAnnotator.Engine;

/// <summary>The face a run is laid out in: the file it was buffered against and how it is synthesised.</summary>
public sealed record RunFace(PdfFontTable? Pdf, string Family, string File, bool Bold, bool Italic, bool FakeBold, bool FakeItalic)
{
    public bool IsPdf => Pdf != null;
}

/// <summary>How a face is synthesised; the four bits of <see cref="RunFace"/> that a file name is not.</summary>
public readonly record struct FaceStyle(bool Bold, bool Italic, bool FakeBold, bool FakeItalic);

/// <summary>
/// A maximal run of glyphs of one face laid on a single baseline. <paramref name="Xs"/> is the pen x of
/// each glyph, so it need not be the running sum of the advances. <paramref name="Adv"/> is the advance
/// of each glyph.
/// </summary>
public sealed record LayoutRun(string Text, double[] Xs, double[] Adv, double Baseline, RunFace Face, CharStyle Style, bool Kept)
{
    /// <summary>
    /// An empty run reports 0 for both X and Right rather than throwing.
    /// </summary>
    public double X => Xs.Length > 0 ? Xs[0] : 0;
    /// <summary>
    /// The last pen x plus its advance. For Xs [10, 16] and Adv [6, 5], Right is 21. Adv must be at
    /// least as long as Xs.
    /// </summary>
    public double Right => Xs.Length > 0 ? Xs[^1] + Adv[^1] : 0;

    /// <summary>Whether the pen moves exactly by the advance, everywhere. False when something between two
    /// glyphs moved the pen that wasn't an advance.</summary>
    public bool Natural
    {
        get
        {
            // The 0.01 tolerance absorbs rounding. Xs [10, 16.5] with Adv[0] = 6 leaves a 0.5 gap,
            // so the run is not natural. Runs of zero or one glyph are always natural.
            for (int i = 0; i + 1 < Xs.Length; i++)
                if (Math.Abs(Xs[i + 1] - Xs[i] - Adv[i]) > 0.01) return false;
            return true;
        }
    }
}

/// <summary>A horizontal rule from <see cref="X0"/> to <see cref="X1"/> at <see cref="Y"/>.</summary>
public readonly record struct LayoutDecoration(double X0, double X1, double Y, double Thickness, CharStyle Style, bool Kept);

/*
 * Holds a laid-out paragraph's result: its required bounding box and the text runs placed inside
 * it.
 */
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace PdfAnnotator.Engine;

public readonly record struct LayoutRun(
    string Text,
    double X,
    double Baseline,
    bool Fallback);

public sealed class ParagraphLayoutResult
{
    public required PdfBox Bounds { get; init; }
    /// <summary>
    /// Starts empty, so callers can add runs without checking for null.
    /// </summary>
    public List<LayoutRun> Runs { get; init; } = new();
}

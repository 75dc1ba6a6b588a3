/*
 * Data for one deleted page in the recycle bin: its single-page PDF path, original index, optional
 * ink bytes, base size and deletion time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using PdfAnnotator.Localization;
using PdfAnnotator;
namespace PdfAnnotator;

public class PageRecycleItem
{
    public long Id { get; set; }
    public string PagePdfPath { get; set; } = string.Empty;
    public int OriginalPageIndex { get; set; }
    public byte[]? StrokeData { get; set; }
    public double BaseWidth { get; set; }
    public double BaseHeight { get; set; }
    public DateTime DeletedAt { get; set; }
}

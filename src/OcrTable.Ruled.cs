/*
 * Converts a ruled PdfTable into an OcrTable, normalizing its bounds so X and Y are the smaller
 * corner and W and H are never negative; a null cell text becomes empty.
 */
using PdfAnnotator.Engine;

namespace PdfAnnotator;

public partial class OcrTable
{
    public static OcrTable FromRuled(PdfTable table)
    {
        var b = table.Bounds;
        double x0 = Math.Min(b.X0, b.X1), y0 = Math.Min(b.Y0, b.Y1);
        return new OcrTable
        {
            X = x0,
            Y = y0,
            W = Math.Abs(b.X1 - b.X0),
            H = Math.Abs(b.Y1 - b.Y0),
            Cells = table.Cells.Select(c => new OcrTableCell
            {
                Row = c.Row, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan, Text = c.Text ?? string.Empty,
            }).ToList(),
        };
    }
}

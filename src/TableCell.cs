namespace PdfAnnotator;

// One detected table cell: X,Y is its corner and W and H its extent in the
// page image's pixels; Row, Col and the spans place it in the grid.
public class TableCell
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public int Row { get; set; }
    public int Col { get; set; }
    public int RowSpan { get; set; } = 1;
    public int ColSpan { get; set; } = 1;
    // Width of the ruling around the cell in pixels when the grid came from drawn rules; 0 when
    // the cell was inferred.
    public double LineWidth { get; set; }
}

/*
 * Holds two sizes, Dot and Ring, as an immutable record compared by value.
 */
using System.Windows.Ink;
using System.Windows.Controls;

namespace PdfAnnotator
{
    public sealed record SizeOptionVisual(double Dot, double Ring);
}

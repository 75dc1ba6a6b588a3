namespace PdfAnnotator.Engine;

/// <summary>2D 仿射變換（PDF 座標系）；點 p 映射為 (a·p.x + c·p.y + e, b·p.x + d·p.y + f)。</summary>
public readonly record struct Affine(double A, double B, double C, double D, double E, double F)
{
    public static readonly Affine Identity = new(1, 0, 0, 1, 0, 0);

    /// <summary>串接：先 m 再 n。</summary>
    public static Affine operator *(Affine m, Affine n) => new(
        m.A * n.A + m.B * n.C,
        m.A * n.B + m.B * n.D,
        m.C * n.A + m.D * n.C,
        m.C * n.B + m.D * n.D,
        m.E * n.A + m.F * n.C + n.E,
        m.E * n.B + m.F * n.D + n.F);

    public double Determinant => A * D - B * C;
    public bool IsInvertible => Math.Abs(Determinant) > 1e-12;

    public Affine Invert()
    {
        double det = Determinant;
        // This uses the same 1e-12 threshold as IsInvertible, so checking IsInvertible first
        // guarantees no exception.
        if (Math.Abs(det) <= 1e-12) throw new InvalidOperationException("matrix is not invertible");
        return new Affine(D / det, -B / det, -C / det, A / det,
            (C * F - D * E) / det,
            (B * E - A * F) / det);
    }

    public (double x, double y) Apply(double x, double y) => (x * A + y * C + E, x * B + y * D + F);
    public bool IsIdentity => Math.Abs(A - 1) < 1e-9 && Math.Abs(B) < 1e-9 && Math.Abs(C) < 1e-9
                              && Math.Abs(D - 1) < 1e-9 && Math.Abs(E) < 1e-9 && Math.Abs(F) < 1e-9;

    /// <summary>把 from 矩形映到 to 矩形（不等比例縮放、無旋轉；插圖尺寸調整用）。</summary>
    public static Affine RectToRect(PdfBox from, PdfBox to)
    {
        // The 1e-6 floor avoids division by zero for a degenerate source box. The result is then a
        // very large scale, not an infinity.
        double sx = (to.X1 - to.X0) / Math.Max(1e-6, from.X1 - from.X0);
        double sy = (to.Y1 - to.Y0) / Math.Max(1e-6, from.Y1 - from.Y0);
        return new Affine(sx, 0, 0, sy, to.X0 - from.X0 * sx, to.Y0 - from.Y0 * sy);
    }

    /// <summary>任意變換下的 AABB（PDF 座標系）。</summary>
    public PdfBox MapBox(PdfBox box)
    {
        // All four corners are mapped because rotation or shear can move any of them to an
        // extreme. The result is narrowed to float.
        var corners = new[] { Apply(box.X0, box.Y0), Apply(box.X1, box.Y0), Apply(box.X0, box.Y1), Apply(box.X1, box.Y1) };
        return new PdfBox(
            (float)corners.Min(p => p.Item1),
            (float)corners.Min(p => p.Item2),
            (float)corners.Max(p => p.Item1),
            (float)corners.Max(p => p.Item2));
    }
}

/*
 * Easing curve for WPF animations. Update turns the two control points into polynomial
 * coefficients. Ease maps progress x to output by solving x(t) = x for the curve parameter with
 * SolveT, then evaluating y(t). Each setter recomputes the coefficients, so the curve can change
 * after construction.
 */
using System;
using System.Windows.Media.Animation;

namespace PdfAnnotator;

/// <summary>
///     三次贝塞尔缓动曲线（起点 (0,0)、终点 (1,1)，控制点 (X1,Y1)、(X2,Y2)），
///     默认值对应 CSS 的 ease。
/// </summary>
public sealed class CubicBezierEase : IEasingFunction
{
    private double _x1;
    private double _y1;
    private double _x2;
    private double _y2;
    private double _ax;
    private double _bx;
    private double _cx;
    private double _ay;
    private double _by;
    private double _cy;

    public CubicBezierEase() : this(0.25, 0.1, 0.25, 1)
    {
    }

    public CubicBezierEase(double x1, double y1, double x2, double y2)
    {
        _x1 = x1;
        _y1 = y1;
        _x2 = x2;
        _y2 = y2;
        Update();
    }

    public double X1
    {
        get => _x1;
        set
        {
            // Keeping the x control points in [0, 1] keeps x(t) increasing, so there is a single t
            // for each x; the Y setters do not clamp, which allows overshoot.
            _x1 = Math.Clamp(value, 0, 1);
            Update();
        }
    }

    public double Y1
    {
        get => _y1;
        set
        {
            _y1 = value;
            Update();
        }
    }

    public double X2
    {
        get => _x2;
        set
        {
            _x2 = Math.Clamp(value, 0, 1);
            Update();
        }
    }

    public double Y2
    {
        get => _y2;
        set
        {
            _y2 = value;
            Update();
        }
    }

    // 多项式系数：B(t) = ((a·t + b)·t + c)·t
    private void Update()
    {
        // For the default points, this gives cx = 0.75, bx = -0.75, ax = 1, cy = 0.3, by = 2.4 and
        // ay = -1.7.
        _cx = 3 * _x1;
        _bx = 3 * (_x2 - _x1) - _cx;
        _ax = 1 - _cx - _bx;
        _cy = 3 * _y1;
        _by = 3 * (_y2 - _y1) - _cy;
        _ay = 1 - _cy - _by;
    }

    public double Ease(double normalizedTime)
    {
        // Progress at or outside the ends returns exactly 0 or 1 without solving.
        if (normalizedTime <= 0) return 0;
        if (normalizedTime >= 1) return 1;
        var t = SolveT(normalizedTime);
        return ((_ay * t + _by) * t + _cy) * t;
    }

    /// <summary>由 x 反求参数 t：先牛顿迭代，不收敛再二分</summary>
    private double SolveT(double x)
    {
        const double epsilon = 1e-6;
        var t = x;
        for (var iteration = 0; iteration < 8; iteration++)
        {
            var error = ((_ax * t + _bx) * t + _cx) * t - x;
            if (Math.Abs(error) < epsilon) return t;
            var slope = (3 * _ax * t + 2 * _bx) * t + _cx;
            // A nearly flat slope would make the Newton step huge, so the loop stops and bisection
            // takes over.
            if (Math.Abs(slope) < epsilon) break;
            t -= error / slope;
        }

        var low = 0.0;
        var high = 1.0;
        // Bisection restarts from t = x instead of the last Newton guess; halving [0, 1] until it
        // is narrower than 1e-6 takes about 20 passes.
        t = x;
        while (high - low > epsilon)
        {
            var current = ((_ax * t + _bx) * t + _cx) * t;
            if (Math.Abs(current - x) < epsilon) break;
            if (current < x) low = t;
            else high = t;
            t = (low + high) / 2;
        }
        return t;
    }
}

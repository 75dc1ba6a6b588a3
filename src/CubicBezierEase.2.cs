/*
 * Maps animation progress through a cubic Bézier curve from (0,0) to (1,1) with two adjustable
 * control points. Update turns the control points into polynomial coefficients. Ease solves the x
 * polynomial for the parameter t that matches the given time, then returns y at that t.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace PdfAnnotator;

/// <summary>任意三次贝塞尔缓动（WPF 内置缓动无法指定任意控制点）：牛顿迭代 + 二分兜底解出 y=f(x)。</summary>
public sealed class CubicBezierEase : IEasingFunction
{
    private double _x1, _y1, _x2, _y2, _ax, _bx, _cx, _ay, _by, _cy;

    public CubicBezierEase() : this(0.25, 0.1, 0.25, 1.0) { }

    public CubicBezierEase(double x1, double y1, double x2, double y2)
    {
        _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2;
        Update();
    }

    /// <summary>
    /// Clamping the x control points to [0,1] keeps x non-decreasing over t, so each time maps to a
    /// single t.
    /// </summary>
    public double X1 { get => _x1; set { _x1 = Math.Clamp(value, 0, 1); Update(); } }
    public double Y1 { get => _y1; set { _y1 = value; Update(); } }
    public double X2 { get => _x2; set { _x2 = Math.Clamp(value, 0, 1); Update(); } }
    public double Y2 { get => _y2; set { _y2 = value; Update(); } }

    private void Update()
    {
        // With x1=1/3 and x2=2/3 this gives cx=1, bx=0 and ax=0, so x(t)=t and Newton iteration
        // returns on its first step.
        _cx = 3.0 * _x1; _bx = 3.0 * (_x2 - _x1) - _cx; _ax = 1.0 - _cx - _bx;
        _cy = 3.0 * _y1; _by = 3.0 * (_y2 - _y1) - _cy; _ay = 1.0 - _cy - _by;
    }

    public double Ease(double normalizedTime)
    {
        if (normalizedTime <= 0) return 0;
        if (normalizedTime >= 1) return 1;
        double t = SolveT(normalizedTime);
        return ((_ay * t + _by) * t + _cy) * t;
    }

    private double SolveT(double x)
    {
        double t = x;
        for (int i = 0; i < 8; i++)                 // 牛顿迭代
        {
            double er = ((_ax * t + _bx) * t + _cx) * t - x;
            if (Math.Abs(er) < 1e-6) return t;
            double d = (3 * _ax * t + 2 * _bx) * t + _cx;
            if (Math.Abs(d) < 1e-6) break;          // 导数过小转二分
            t -= er / d;
        }
        double lo = 0, hi = 1; t = x;               // 二分兜底
        while (hi - lo > 1e-6)
        {
            double v = ((_ax * t + _bx) * t + _cx) * t;
            if (Math.Abs(v - x) < 1e-6) break;
            if (v < x) lo = t; else hi = t;
            t = (lo + hi) / 2;
        }
        return t;
    }
}

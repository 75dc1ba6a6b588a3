/*
 * Returns the first bound double raised to a floor that grows with the second bound double, as a
 * one-way WPF multi-value converter. The floor fraction comes from MinThumbFraction, or from
 * MinThumbPixels divided by the third bound value when that quotient is larger.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PdfAnnotator.Controls
{
    public class MinThumbViewportConverter : IMultiValueConverter
    {
        public double MinThumbFraction { get; set; } = 0.06;
        public double MinThumbPixels { get; set; } = 0;

        public object Convert(
            object[] values,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // Missing or non-double inputs count as 0.
            double offset =
                values.Length > 0 && values[0] is double d0
                    ? d0
                    : 0;

            double viewport =
                values.Length > 1 && values[1] is double d1
                    ? d1
                    : 0;

            // Without a positive viewport, the offset passes through unchanged, NaN included.
            if (double.IsNaN(offset)
                || double.IsNaN(viewport)
                || viewport <= 0)
            {
                return offset;
            }

            double minF = MinThumbFraction;
            if (MinThumbPixels > 0)
            {
                double scrollBarPixels =
                    values.Length > 2 && values[2] is double d2 && !double.IsNaN(d2)
                        ? d2
                        : 0;

                if (scrollBarPixels > 0)
                    minF = Math.Max(minF, MinThumbPixels / scrollBarPixels);
            }

            // The clamp keeps 1 - minF above zero.
            minF = Math.Clamp(minF, 0.01, 0.9);

            // This makes the floor equal to minF of (viewport plus floor). For example, viewport
            // 100 and minF 0.06 give about 6.38.
            double minExtent =
                viewport * minF / (1.0 - minF);

            return Math.Max(offset, minExtent);
        }

        public object[] ConvertBack(
            object value,
            Type[] targetTypes,
            object parameter,
            CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

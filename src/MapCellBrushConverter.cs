/*
 * Colours a map cell by its numeric value, interpolating linearly from RGB (190,225,165) at Min to
 * (235,105,70) at Max. It works one way only, because ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PowerFCTuner;

public sealed class MapCellBrushConverter : IValueConverter
{
    public double Min { get; init; }
    public double Max { get; init; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Parsing always uses the invariant culture, whatever culture the binding passes. Null or
        // unparsable values, or a range where Max is not above Min, give white.
        if (value == null || !double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            return Brushes.White;
        if (Max <= Min)
            return Brushes.White;

        // Example: Min 0, Max 100 and value 50 give t 0.5 and RGB (212,165,117), since the byte
        // casts truncate 212.5 and 117.5.
        var t = Math.Clamp((v - Min) / (Max - Min), 0, 1);
        var red = (byte)(190 + t * 45);
        var green = (byte)(225 - t * 120);
        var blue = (byte)(165 - t * 95);
        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

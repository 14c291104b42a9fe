/*
 * Two one-way XAML value converters map a boolean to a horizontal alignment or to one of two fixed
 * brushes; only a boxed true selects the first option, so false, null or any non-bool value falls
 * to the second.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace LanmeZa.Views;

public sealed class BoolToAlignmentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class BoolToBubbleBrushConverter : IValueConverter
{
    // Dark Teal : 26·163·166
    private static readonly SolidColorBrush Mine  = new(Windows.UI.Color.FromArgb(255, 26, 163, 166));
    // Near Black : 33·34·38
    private static readonly SolidColorBrush Other = new(Windows.UI.Color.FromArgb(255, 33, 34, 38));

    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? Mine : Other;
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

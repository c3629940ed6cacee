/*
 * Shows a filled star for true and an outline star for anything else, including null; it converts
 * back by comparing with the filled star.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace pl.elmetix.MyDeskViewerL;

internal sealed class FavoriteGlyphConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? "★" : "☆";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value as string == "★";
}

/*
 * Picks a brush for the add-in status from the PptStatus value it is bound to.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using FenraVan.Avalonia.ViewModels;

namespace FenraVan.Avalonia.Views;

/// <summary>
/// Colours the add-in status: green when installed, orange when not
/// </summary>
public class PptStatusColorConverter : IValueConverter
{
    private static readonly IBrush InstalledBrush = new SolidColorBrush(Color.Parse("#2E7D32"));
    private static readonly IBrush NotInstalledBrush = new SolidColorBrush(Color.Parse("#E67E22"));

    /// <summary>
    /// Anything other than PptStatus.Installed, including null or a value of another type, gets the
    /// not-installed brush.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is PptStatus.Installed ? InstalledBrush : NotInstalledBrush;

    /// <summary>
    /// The binding only goes one way.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FenraVan.Avalonia.ViewModels;

/// <summary>
/// Version and copyright year shown in the About window, and change notification for derived view models
/// </summary>
public class AboutViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Version of the app
    /// </summary>
    public string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? string.Empty;

    /// <summary>
    /// Year of the copyright notice
    /// </summary>
    public int CopyrightYear { get; } = DateTime.Now.Year;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(propertyName);
    }
}

/*
 * Builds the about dialog from its markup, fills the icon from an embedded resource, and closes
 * when Close is clicked.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;

namespace FenraVan.Avalonia.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        using var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FenraVan.Avalonia.Assets.icon.png");
        // A null stream means the resource name matched nothing; the icon then stays blank instead
        // of failing.
        if (iconStream != null)
            AppIconImage.Source = new Bitmap(iconStream);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}

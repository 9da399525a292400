using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxneTor.App.Controls;

/// <summary>The brand's header and main-button look for the windows built in code.</summary>
internal static class BrandChrome
{
    private static readonly SolidColorBrush Accent = Frozen(Color.FromRgb(0x0B, 0x5C, 0x8C));

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Docks the title and the subtitle at the top of root; call it before adding the rest.</summary>
    public static void AddHeader(Window window, DockPanel root, string title, string subtitle)
    {
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new TextBlock
        {
            Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Accent, TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(new TextBlock { Text = subtitle, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Insert(0, header);
        window.FontFamily = new FontFamily("Segoe UI");
    }

    /// <summary>The accent look of the window's main button.</summary>
    public static void MakePrimary(Window window, Button button)
    {
        button.Background = Accent;
        button.Foreground = Brushes.White;
        button.BorderBrush = Accent;
        button.FontWeight = FontWeights.SemiBold;
        button.Padding = new Thickness(12, 4, 12, 4);
        button.Margin = new Thickness(6, 0, 0, 0);
    }
}

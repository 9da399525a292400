using System.Windows;
using System.Windows.Controls;
using IxneTor.App.Services;

namespace IxneTor.App.Windows;

/// <summary>
/// The customer's settings in plain General mode: the WMS window to follow, which is remembered,
/// and the packing station key.
/// </summary>
internal sealed class CustomerSettingsWindow : DialogWindow
{
    private readonly ListBox _windows = new() { Height = 180 };
    internal WindowEntry? SelectedWindow => _windows.SelectedItem as WindowEntry;
    internal string StationKey { get; private set; } = string.Empty;

    internal CustomerSettingsWindow(ViewerSettings settings, WindowEntry? target)
        : base("Settings", "Choose your WMS window and packing station key", "Save", 640, 520)
    {
        var form = new StackPanel();
        var windows = WindowCatalog.GetVisibleWindows();
        _windows.ItemsSource = windows;
        _windows.SelectedItem = windows.FirstOrDefault(window => window.Handle == target?.Handle);
        Field(form, "WMS window", _windows);
        var key = Field(form, "Packing station key", new PasswordBox { Password = settings.StationKey, Padding = new Thickness(7, 3, 7, 3), MinHeight = 30 });
        form.Children.Add(new TextBlock
        {
            Text = "With a key, orders without a link on screen are looked up by their order number.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        Root.Children.Add(form);
        Primary.Click += (_, _) =>
        {
            StationKey = key.Password.Trim();
            DialogResult = true;
        };
    }
}

/*
 * Modal dialog that lists windows from a catalog delegate, by default
 * WindowCatalog.GetVisibleWindows, and returns true when the user confirms a choice, which the
 * caller reads from SelectedWindow. In station mode the list is filtered by
 * WorkstationProfile.Supports, shown by title and reloaded every second while the dialog is open.
 * Each reload keeps the selection by window handle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IxneTor.App.Services;

namespace IxneTor.App.Windows;

public sealed class WindowPickerWindow : Window
{
    private readonly bool _stationMode;
    private readonly Func<IReadOnlyList<WindowEntry>> _catalog;
    public WindowEntry? SelectedWindow => _items.SelectedItem as WindowEntry;
    private readonly ListBox _items = new();

    public WindowPickerWindow(bool stationMode = false, Func<IReadOnlyList<WindowEntry>>? catalog = null)
    {
        _stationMode = stationMode;
        _catalog = catalog ?? WindowCatalog.GetVisibleWindows;
        Title = "Select WMS window";
        Width = 700;
        Height = 530;
        MinWidth = 540;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(14) };
        if (stationMode) Title = "Set up your workstation";
        Controls.BrandChrome.AddHeader(this, root, stationMode ? "Choose ShipHero" : "Select WMS window",
            stationMode ? "One-time workstation setup" : "Choose the application to follow");
        var info = new TextBlock
        {
            Text = stationMode
                ? "Choose your ShipHero window. obdavio-i packing viewer will remember it automatically. Setup may restart ShipHero once, so finish your current work before connecting."
                : "Choose an open application window. Only this window will be scanned.",
            Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(info, Dock.Top);
        root.Children.Add(info);
        // Without a display path, entries are shown by their ToString text.
        _items.DisplayMemberPath = stationMode ? nameof(WindowEntry.Title) : null;
        _items.Margin = new Thickness(5);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var refresh = new Button { Content = "Refresh" };
        refresh.Click += (_, _) => Refresh();
        var select = new Button { Content = stationMode ? "Connect & remember" : "Select window", IsEnabled = false };
        select.Click += (_, _) =>
        {
            // Setting DialogResult closes the dialog; it is valid only when the window was opened
            // with ShowDialog.
            if (SelectedWindow is not null) DialogResult = true;
        };
        _items.SelectionChanged += (_, _) => select.IsEnabled = SelectedWindow is not null;
        Controls.BrandChrome.MakePrimary(this, select);
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Close();
        buttons.Children.Add(refresh);
        buttons.Children.Add(select);
        buttons.Children.Add(cancel);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        // The list is added last so that the DockPanel gives it the remaining space; the info text
        // and the buttons are docked before it.
        root.Children.Add(_items);
        Content = root;
        Refresh();
        if (stationMode)
        {
            DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromSeconds(1) };
            refreshTimer.Tick += (_, _) => Refresh();
            // The timer runs only between Loaded and Closed, so refreshes end once the dialog
            // closes.
            Loaded += (_, _) => { refreshTimer.Start(); };
            Closed += (_, _) =>
            {
                refreshTimer.Stop();
            };
        }
        _items.MouseDoubleClick += (_, _) => { if (SelectedWindow is not null) DialogResult = true; };
    }

    private void Refresh()
    {
        // Selection is restored by handle rather than by object, because the catalog may return
        // new entries on each call; if the window is gone, the selection becomes empty.
        long? previous = SelectedWindow?.Handle;
        var windows = _catalog();
        // ToArray turns the filtered sequence back into a list, so Count and ItemsSource keep
        // working.
        if (_stationMode) windows = windows.Where(WorkstationProfile.Supports).ToArray();
        _items.ItemsSource = windows;
        if (previous is not null) _items.SelectedItem = windows.FirstOrDefault(window => window.Handle == previous);
        // A lone entry is selected so that the user can confirm at once.
        if (_items.SelectedItem is null && windows.Count == 1) _items.SelectedIndex = 0;
    }
}

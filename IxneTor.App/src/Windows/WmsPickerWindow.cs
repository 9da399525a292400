/*
 * Modal prompt for a name. Continue stays disabled until the box holds non-whitespace text; it
 * then stores the trimmed text in EnteredName and closes with DialogResult true. Cancel closes
 * without setting EnteredName.
 */
using System.Windows;
using System.Windows.Controls;
using IxneTor.App.Controls;

namespace IxneTor.App.Windows;

internal sealed class WmsPickerWindow : Window
{
    /// <summary>
    /// ControllerInstance matches this exact title to find and wake a running setup window.
    /// </summary>
    internal const string PickerTitle = "obdavio-i packing viewer — Workstation setup";
    internal string? EnteredName { get; private set; }

    internal WmsPickerWindow()
    {
        Title = PickerTitle;
        Width = 560;
        Height = 320;
        MinWidth = 400;
        MinHeight = 260;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new DockPanel { Margin = new Thickness(22) };
        BrandChrome.AddHeader(this, root, "Set up your packing workstation", "OBDAVIO-i Packing Viewer");
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // As the default button, Continue is triggered by Enter, but only while it is enabled.
        var next = new Button { Content = "Continue", IsDefault = true, IsEnabled = false, MinWidth = 90 };
        BrandChrome.MakePrimary(this, next);
        buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        buttons.Children.Add(next);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var form = new StackPanel();
        // MaxLength limits both typing and pasting, so EnteredName has at most 120 characters.
        var name = new TextBox { MaxLength = 120, Padding = new Thickness(7, 3, 7, 3), MinHeight = 30 };
        form.Children.Add(new Label { Content = "Warehouse management system (WMS) name", Target = name, Padding = new Thickness(0, 0, 0, 6) });
        form.Children.Add(name);
        form.Children.Add(new TextBlock
        {
            Text = "For example, ShipHero or Mintsoft.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        // The form is added after the docked buttons so that it fills the remaining space.
        root.Children.Add(form);
        name.TextChanged += (_, _) => next.IsEnabled = !string.IsNullOrWhiteSpace(name.Text);
        next.Click += (_, _) =>
        {
            EnteredName = name.Text.Trim();
            DialogResult = true;
        };
        Content = root;
        // The box takes focus on load so that typing can begin at once.
        Loaded += (_, _) => name.Focus();
    }
}

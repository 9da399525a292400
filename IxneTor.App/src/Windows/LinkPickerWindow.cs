namespace IxneTor.App.Windows;

/// <summary>Chooses one of several packing links found together.</summary>
internal sealed class LinkPickerWindow(IReadOnlyList<string> urls)
    : ListPickerWindow<string>("Choose a packing link", "More than one link was found", urls, "Open link")
{
    public string? SelectedUrl => Selected;
}

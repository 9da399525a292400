using IxneTor.App.Services;

namespace IxneTor.App.Windows;

/// <summary>Chooses the control that holds the packing note, from the last scan's controls.</summary>
internal sealed class ControlPickerWindow(IReadOnlyList<ScanControl> controls)
    : ListPickerWindow<ScanControl>("Select the packing note", "Only the chosen control will be read", controls, "Use this control")
{
    public ScanControl? SelectedControl => Selected;
}

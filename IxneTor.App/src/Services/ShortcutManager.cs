/*
 * Registers two system-wide hot keys on a window and raises an event when either is pressed.
 * Attach first undoes any earlier attachment, then hooks the window's message procedure and
 * registers both keys. WndProc maps the WM_HOTKEY id back to EnterViewer or ReturnToWms.
 * Registration failures are reported through RegistrationFailed rather than thrown.
 */
using System.Windows.Input;
using System.Windows.Interop;

namespace IxneTor.App.Services;

public sealed class ShortcutManager : IDisposable
{
    const int
        EnterId = 7401,
        ReturnId = 7402;
    HwndSource? _source;
    IntPtr _hwnd;
    public event Action? EnterViewer;
    public event Action? ReturnToWms;
    public event Action<string>? RegistrationFailed;
    public void Attach(IntPtr hwnd, string enterKey, string returnKey)
    {
        Dispose();
        _hwnd = hwnd;
        _source = HwndSource.FromHwnd(hwnd);
        _source?.AddHook(WndProc);
        Register(EnterId, enterKey, "Enter Viewer");
        Register(ReturnId, returnKey, "Return to WMS");
    }
    /// <summary>
    /// Single-character keys are registered with Ctrl+Alt+Shift, so they are shown that way. Names
    /// such as "F8" are registered bare and shown as they are.
    /// </summary>
    public static string Describe(string value) => value.Length <= 1 ? $"Ctrl+Alt+Shift+{value}" : value;
    void Register(int id, string value, string name)
    {
        // 0x4000 is MOD_NOREPEAT, so holding the key fires once. Alt (0x0001), Control (0x0002)
        // and Shift (0x0004) are added only for one-character keys.
        uint modifiers = 0x4000;
        if (value.Length == 1) modifiers |= 0x0001 | 0x0002 | 0x0004;
        if (SettingsStore.IsValidShortcut(value) && Enum.TryParse<Key>(value, true, out var key) && NativeMethods.RegisterHotKey(_hwnd, id, modifiers, (uint)KeyInterop.VirtualKeyFromKey(key))) return;
        RegistrationFailed?.Invoke($"The shortcut {Describe(value)} for {name} could not be registered. Choose another key in Settings.");
    }
    IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // 0x0312 is WM_HOTKEY, whose wParam holds the id given at registration.
        if (message == 0x0312)
        {
            if (wParam.ToInt32() == EnterId) EnterViewer?.Invoke();
            else if (wParam.ToInt32() == ReturnId) ReturnToWms?.Invoke();
            handled = true;
        }
        return IntPtr.Zero;
    }
    public void Dispose()
    {
        // Unregistration needs the window handle, so it runs only while attached. After the first
        // call, a second call does nothing further.
        if (_hwnd != IntPtr.Zero)
        {
            NativeMethods.UnregisterHotKey(_hwnd, EnterId);
            NativeMethods.UnregisterHotKey(_hwnd, ReturnId);
        }
        _source?.RemoveHook(WndProc);
        _source = null;
        _hwnd = IntPtr.Zero;
    }
}

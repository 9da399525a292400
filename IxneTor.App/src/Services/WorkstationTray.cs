/*
 * Shows a notification-area icon while the app runs in the background, behind an interface that
 * exposes only open and exit requests, a tooltip attention state and balloon notifications. A left
 * click on the icon or a click on its balloon raises OpenRequested; the context menu's single Exit
 * item raises ExitRequested. After Dispose, the icon is removed and the set methods do nothing.
 */
using System.IO;
using System.Windows;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace IxneTor.App.Services;

/// <summary>What the controller needs of the tray icon.</summary>
public interface IWorkstationTray : IDisposable
{
    event Action? OpenRequested;
    event Action? ExitRequested;
    void SetAttention(bool attention);
    void Notify(string title, string message);
}

/// <summary>Packem tray indicator for background mode.</summary>
public sealed class WorkstationTray : IWorkstationTray
{
    private readonly WinForms.NotifyIcon _notify;
    private readonly WinForms.ContextMenuStrip _menu;
    private readonly Drawing.Icon _icon;
    private readonly Stream _iconStream;
    private bool _disposed;

    public event Action? OpenRequested;
    public event Action? ExitRequested;

    public WorkstationTray()
    {
        // The icon is loaded from an application resource; if that resource is missing,
        // construction fails with FileNotFoundException before any tray object is created.
        var resource = Application.GetResourceStream(new Uri("/OBDAVIO-i-Packing-Viewer;component/Assets/packem.ico", UriKind.Relative))?.Stream
            ?? throw new FileNotFoundException("Packem tray icon is missing.");
        _iconStream = resource;
        _icon = new Drawing.Icon(_iconStream);
        _menu = new WinForms.ContextMenuStrip();
        _menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke());
        _notify = new WinForms.NotifyIcon { Icon = _icon, Text = "obdavio-i packing viewer — running in background", ContextMenuStrip = _menu };
        _notify.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) OpenRequested?.Invoke(); };
        _notify.BalloonTipClicked += (_, _) => OpenRequested?.Invoke();
        // If showing the icon throws, Dispose releases everything created so far before the
        // exception is rethrown.
        try { _notify.Visible = true; }
        catch { Dispose(); throw; }
    }

    public void SetAttention(bool attention) { if (!_disposed) _notify.Text = attention ? "obdavio-i packing viewer — needs attention" : "obdavio-i packing viewer — running in background"; }
    /// <summary>
    /// The balloon timeout is given in milliseconds, so 7000 asks for seven seconds.
    /// </summary>
    public void Notify(string title, string message) { if (!_disposed) _notify.ShowBalloonTip(7000, title, message, WinForms.ToolTipIcon.Info); }

    public void Dispose()
    {
        // Safe to call more than once; the icon is hidden before it is disposed so it leaves the
        // notification area, and the icon is released before the stream it was read from.
        if (_disposed) return;
        _disposed = true;
        _notify.Visible = false;
        _notify.Dispose();
        _menu.Dispose();
        _icon.Dispose();
        _iconStream.Dispose();
    }
}

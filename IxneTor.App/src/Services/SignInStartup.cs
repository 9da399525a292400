/*
 * Keeps a per-user Run entry that starts the packing viewer in the background at sign-in.
 * Configure creates or removes the entry. RemoveOwned deletes it only when it holds this
 * executable's exact command, and ApplyPreference chooses between the two. Each path reads the
 * value back after changing it and reports whether the store ended in the wanted state. Expected
 * store errors are traced and reported as false.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace IxneTor.App.Services;

/// <summary>
/// Where the sign-in entry is kept: the current user's Run key, or a store a caller hands in.
/// </summary>
public interface IStartupValueStore
{
    string? Get(string name);
    void Set(string name, string value);
    void Remove(string name);
}

public static class SignInStartup
{
    public const string ValueName = "QuadadorWorkstation", RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Get returns null when the Run key is missing or the value is not a string. Remove does
    /// nothing when the key or value is absent.
    /// </summary>
    sealed class CurrentUserStartupStore : IStartupValueStore
    {
        public string? Get(string name) { using var key = Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue(name) as string; }
        public void Set(string name, string value) { using var key = Registry.CurrentUser.CreateSubKey(RunKey, true)!; key.SetValue(name, value, RegistryValueKind.String); }
        public void Remove(string name) { using var key = Registry.CurrentUser.OpenSubKey(RunKey, true); if (key == null) return; key.DeleteValue(name, false); }
    }
    public static bool Configure(bool enabled, string executable, IStartupValueStore? store = null)
    {
        try
        {
            store ??= new CurrentUserStartupStore();
            if (!enabled)
            {
                // Turning off removes any value under this name, whatever command it holds.
                if (store.Get(ValueName) != null) store.Remove(ValueName);
                return store.Get(ValueName) == null;
            }

            // The path must be absolute, hold no quote or line break that would break the quoted
            // command, and end in the viewer's file name, in any letter case.
            if (!Path.IsPathFullyQualified(executable) || executable.IndexOfAny(['"', '\r', '\n']) >= 0 || !string.Equals(Path.GetFileName(executable), "OBDAVIO-i-Packing-Viewer.exe", StringComparison.OrdinalIgnoreCase)) return false;
            // For example, C:\Apps\OBDAVIO-i-Packing-Viewer.exe becomes
            // "C:\Apps\OBDAVIO-i-Packing-Viewer.exe" --background, quotes included.
            var expected = "\"" + Path.GetFullPath(executable) + "\" --background";
            if (expected.Length > 260) return false;
            // The store is written only when its value differs, then read again to confirm the
            // write.
            if (!string.Equals(store.Get(ValueName), expected, StringComparison.Ordinal)) store.Set(ValueName, expected);
            return string.Equals(store.Get(ValueName), expected, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or ArgumentException) { PerformanceTrace.Write("sign-in-startup-fault", 0, 0, 0, outcome: ex.GetType().Name); return false; }
    }
    /// <summary>
    /// Turning off here goes through RemoveOwned, so an entry that points at another command is
    /// left alone, unlike Configure(false).
    /// </summary>
    internal static bool ApplyPreference(bool enabled, string executable, IStartupValueStore? store = null) => enabled ? Configure(true, executable, store) : RemoveOwned(executable, store);
    internal static bool RemoveOwned(string executable, IStartupValueStore? store = null)
    {
        try
        {
            store ??= new CurrentUserStartupStore();
            // The path is not normalised here, and the comparison ignores case. The result is also
            // true when the value is absent or belongs to a different command.
            var expected = "\"" + executable + "\" --background";
            if (string.Equals(store.Get(ValueName), expected, StringComparison.OrdinalIgnoreCase)) store.Remove(ValueName);
            return !string.Equals(store.Get(ValueName), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { PerformanceTrace.Write("sign-in-startup-fault", 0, 0, 0, outcome: ex.GetType().Name); return false; }
    }
}

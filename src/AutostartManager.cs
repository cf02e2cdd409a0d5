using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;

namespace SelveLor.Services;

/// <summary>
/// Autostart bei Windows-Anmeldung (Registry Run-Schluessel):
/// - Benutzer-Autostart: HKCU (jeder Benutzer fuer sich)
/// - Autostart fuer alle Benutzer: HKLM (nur mit Admin-Rechten)
/// </summary>
public static class AutostartManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SelveLor";

    /// <summary>
    /// Prefers the main module path, then the entry assembly location; returns an empty string if
    /// both are unavailable.
    /// </summary>
    private static string ExePath()
    {
        try
        {
            var path = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(path)) return path;
        }
        catch { }
        return Assembly.GetEntryAssembly()?.Location ?? "";
    }

    public static bool IsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    public static bool GetUserAutostart() => HasValue(Registry.CurrentUser);
    public static bool GetMachineAutostart() => HasValue(Registry.LocalMachine);

    public static void SetUserAutostart(bool enabled) => SetValue(Registry.CurrentUser, enabled);
    public static bool SetMachineAutostart(bool enabled) => SetValue(Registry.LocalMachine, enabled);

    /// <summary>
    /// Any failure to read the key counts as autostart being off.
    /// </summary>
    private static bool HasValue(RegistryKey root)
    {
        try
        {
            using var key = root.OpenSubKey(RunKey, false);
            return key?.GetValue(ValueName) != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// CreateSubKey opens the key writable, creating it if missing. Without rights on HKLM this
    /// throws, and the method reports false.
    /// </summary>
    private static bool SetValue(RegistryKey root, bool enabled)
    {
        try
        {
            using var key = root.CreateSubKey(RunKey);
            if (key == null) return false;
            // The path is quoted so that spaces in it survive the Run command line.
            if (enabled)
                key.SetValue(ValueName, "\"" + ExePath() + "\"", RegistryValueKind.String);
            else if (key.GetValue(ValueName) != null)
                key.DeleteValue(ValueName, false);
            // Disabling when no value exists still counts as success.
            return true;
        }
        catch { return false; }
    }
}

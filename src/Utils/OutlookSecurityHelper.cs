using Microsoft.Win32;
using SelveLor.Services;

namespace SelveLor.Utils;

/// <summary>
/// Outlooks Sicherheitsabfrage beim programmgesteuerten Zugriff (ObjectModelGuard).
/// </summary>
public static class OutlookSecurityHelper
{
    private const string SecurityKey = @"Software\Microsoft\Office\16.0\Outlook\Security";
    private const string PolicyKey = @"Software\Policies\Microsoft\Office\16.0\Outlook\Security";
    private const string ValueName = "ObjectModelGuard";

    /// <summary>2 = nie fragen; ausgeschaltet wird der Wert entfernt. HKLM nur mit Admin-Rechten.</summary>
    public static void ApplyPromptSetting(bool autoAccept)
    {
        Apply(Registry.CurrentUser, autoAccept);
        if (AutostartManager.IsAdmin()) Apply(Registry.LocalMachine, autoAccept);
    }

    private static void Apply(RegistryKey root, bool autoAccept)
    {
        try
        {
            using var key = autoAccept ? root.CreateSubKey(SecurityKey) : root.OpenSubKey(SecurityKey, true);
            if (autoAccept) key?.SetValue(ValueName, 2, RegistryValueKind.DWord);
            else key?.DeleteValue(ValueName, false);
        }
        catch { }
    }

    public static bool IsLockedByPolicy()
    {
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var key = root.OpenSubKey(PolicyKey, false);
                if (key != null) return true;
            }
            catch { }
        }
        return false;
    }
}

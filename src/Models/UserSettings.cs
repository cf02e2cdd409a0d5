using Newtonsoft.Json;
using SelveLor.Utils;

namespace SelveLor.Models;

/// <summary>Benutzereinstellungen, gespeichert als settings.json neben profiles.json.</summary>
public class UserSettings
{
    private static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelveLor", "settings.json");

    public bool StartMinimized { get; set; }
    public bool SyncOnStart { get; set; }
    public bool AutoAcceptOutlookPrompt { get; set; }
    public bool NotificationsEnabled { get; set; } = true;
    public bool NotifyWarningsErrors { get; set; } = true;
    public int LogRetentionDays { get; set; } = 30;
    public string SharedDirectory { get; set; } = "";

    /// <summary>Fehlende oder unlesbare Datei ergibt die Standardwerte.</summary>
    public static UserSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
                return JsonConvert.DeserializeObject<UserSettings>(File.ReadAllText(SettingsFile)) ?? new UserSettings();
        }
        catch { }
        return new UserSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(this, Formatting.Indented));
        OutlookSecurityHelper.ApplyPromptSetting(AutoAcceptOutlookPrompt);
    }

    public static bool IsOutlookSecurityLockedByPolicy() => OutlookSecurityHelper.IsLockedByPolicy();
}

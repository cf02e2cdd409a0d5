namespace SelveLor.Models;

/// <summary>
/// Verknuepfung eines Outlook-Kontakts mit einem Kontakt der Telefonanlage samt letztem
/// gemeinsamen Stand (Baseline fuer den 3-Wege-Abgleich).
/// </summary>
public class SyncMapping
{
    public string ProfileId { get; set; } = "";
    public string OutlookEntryId { get; set; } = "";
    public string CyterenId { get; set; } = "";
    public UnifiedContact? LastOutlook { get; set; }
    public UnifiedContact? LastCyteren { get; set; }
    public string LastOutlookHash { get; set; } = "";
    public string LastCyterenHash { get; set; } = "";
    public string LastSyncHash { get; set; } = "";
}

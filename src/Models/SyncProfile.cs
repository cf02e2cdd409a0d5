namespace SelveLor.Models;

public class SyncProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public SystemConnection Connection { get; set; } = new();
    public RemoteAddressBook AddressBook { get; set; } = new();
    /// <summary>Outlook-Ordnerpfad, z. B. \\Persoenliche Ordner\Kontakte; leer = Standard-Kontaktordner.</summary>
    public string OutlookFolderPath { get; set; } = "";
    public string OutlookFolderName { get; set; } = "";
    public SyncDirection SyncDirection { get; set; } = SyncDirection.Bidirectional;
    public string LastSync { get; set; } = "";
}

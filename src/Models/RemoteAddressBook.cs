namespace SelveLor.Models;

/// <summary>Ein Adressbuch der Telefonanlage (Cyteren: Tag/Benutzer, Fonaria: Buch-ID in TagId).</summary>
public class RemoteAddressBook
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string TagId { get; set; } = "";
    public string UserId { get; set; } = "";
}

namespace SelveLor.Models;

/// <summary>Zugang zum Kontaktserver der Telefonanlage.</summary>
public class SystemConnection
{
    public PhoneSystem System { get; set; } = PhoneSystem.Cyteren;
    public string Host { get; set; } = "";
    public int Port { get; set; } = 443;
    public bool UseSsl { get; set; } = true;
    public string LoginId { get; set; } = "";
    public string Password { get; set; } = "";
}

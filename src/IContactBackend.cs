using SelveLor.Models;

namespace SelveLor.Services;

/// <summary>
/// Gemeinsame Schnittstelle zum Telefonsystem-Kontaktserver.
/// Wird von der Cyteren-REST-API und von Fonaria implementiert,
/// damit der Rest der Synchronisation nicht wissen muss, gegen welches System gesprochen wird.
/// </summary>
public interface IContactBackend : IDisposable
{
    /// <summary>Anzeigename fuer Meldungen, z. B. "Cyteren" oder "Fonaria".</summary>
    string SystemName { get; }

    /// <summary>
    /// Welche Kontaktfelder dieses System ueberhaupt verwaltet.
    /// </summary>
    IReadOnlyList<string> VerwalteteFelder { get; }

    /// <summary>Diagnosemeldungen des Zugriffs.</summary>
    event Action<string>? OnDebug;

    /// <summary>
    /// Returns false on failure instead of throwing.
    /// </summary>
    Task<bool> LoginAsync();
    Task LogoutAsync();
    Task<List<RemoteAddressBook>> GetAddressBooksAsync();
    /// <summary>
    /// Implementations should throw rather than return an empty list on failure, because an empty
    /// result leads the sync to delete contacts.
    /// </summary>
    Task<List<UnifiedContact>> GetContactsAsync(RemoteAddressBook addressBook);
    Task<UnifiedContact?> GetContactAsync(string contactId, RemoteAddressBook addressBook);
    /// <summary>Legt den Kontakt an; gibt das Ergebnis des Servers zurueck, aus dem sich die vergebene ID ergibt.</summary>
    Task<UnifiedContact?> CreateContactAsync(UnifiedContact contact, RemoteAddressBook addressBook);
    Task<UnifiedContact?> UpdateContactAsync(string contactId, UnifiedContact contact, RemoteAddressBook addressBook);
    /// <summary>
    /// No book parameter, so implementations must decide the book themselves.
    /// </summary>
    Task<bool> DeleteContactAsync(string contactId);
}

using SelveLor.Models;

namespace SelveLor.Services;

/// <summary>
/// Waehlt den Kontaktserver-Zugriff entsprechend der eingestellten Telefonanlage.
/// </summary>
public static class ContactBackendFactory
{
    public static IContactBackend Create(SystemConnection connection)
    {
        // Every value other than Fonaria, including unset ones, selects Cyteren.
        return connection.System == PhoneSystem.Fonaria
            ? new FonariaApiClient(connection)
            : new CyterenApiClient(connection);
    }
}

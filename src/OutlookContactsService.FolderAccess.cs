using SelveLor.Models;

namespace SelveLor.Services;

public partial class OutlookContactsService : IDisposable
{
    private const int OlFolderContacts = 10;
    private const int OlContactClass = 40;

    private dynamic? _outlookApp;

    private dynamic GetOutlookApp() =>
        _outlookApp ??= Microsoft.VisualBasic.Interaction.CreateObject("Outlook.Application");

    /// <summary>
    /// Sucht einen Ordner nach seinem Outlook-Pfad (z. B. \\Persoenliche Ordner\Kontakte);
    /// ein leerer Pfad liefert den Standard-Kontaktordner. Ein unbekannter Teil wirft.
    /// </summary>
    private dynamic GetFolderByPath(string folderPath)
    {
        dynamic olNamespace = GetOutlookApp().GetNamespace("MAPI");
        try
        {
            return FindFolder(olNamespace, folderPath);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.ReleaseComObject(olNamespace);
        }
    }

    private static dynamic FindFolder(dynamic olNamespace, string folderPath)
    {
        var parts = (folderPath ?? "").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return olNamespace.GetDefaultFolder(OlFolderContacts);

        dynamic? folder = null;
        dynamic folders = olNamespace.Folders;
        foreach (var part in parts)
        {
            folder = null;
            int count = folders.Count;
            for (int i = 1; i <= count && folder == null; i++)
            {
                dynamic candidate = folders[i];
                if (string.Equals((string)candidate.Name, part, StringComparison.OrdinalIgnoreCase)) folder = candidate;
            }
            if (folder == null) throw new Exception($"Outlook-Ordner '{part}' in '{folderPath}' nicht gefunden.");
            folders = folder.Folders;
        }
        return folder!;
    }

    /// <summary>
    /// Liest alle Kontakte des Ordners. Wirft, statt eine leere Liste zu liefern, wenn Outlook oder
    /// der Ordner nicht lesbar ist - eine leere Liste liesse den Abgleich Kontakte loeschen.
    /// </summary>
    public List<UnifiedContact> GetContacts(string folderPath)
    {
        dynamic folder = GetFolderByPath(folderPath);
        dynamic items = folder.Items;
        var contacts = new List<UnifiedContact>();
        int count = items.Count;
        for (int i = 1; i <= count; i++)
        {
            dynamic item = items[i];
            if ((int)item.Class == OlContactClass) contacts.Add(MapFromOutlook(item));
            System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
        }
        System.Runtime.InteropServices.Marshal.ReleaseComObject(items);
        System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
        return contacts;
    }

    public void Dispose()
    {
        if (_outlookApp == null) return;
        System.Runtime.InteropServices.Marshal.ReleaseComObject(_outlookApp);
        _outlookApp = null;
    }
}

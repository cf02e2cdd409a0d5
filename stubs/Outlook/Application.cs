// Stand-in for Outlook's COM object model (Outlook.Application, NameSpace, Folders, Items):
// only the members SelveLor calls. Compiled into the program only where the build is not on
// Windows, so that OutlookContactsService runs unchanged without Outlook. Folders and contacts
// live in OutlookStandIn/store.json under ApplicationData.
using System.Runtime.InteropServices;

namespace SelveLor.OutlookStandIn;

[ProgId("Outlook.Application")]
public class Application
{
    public NameSpace GetNamespace(string type) => new();
}

public class NameSpace
{
    private const int OlFolderContacts = 10;

    public Folders Folders => new("", OutlookStore.Load().Folders);

    public MAPIFolder GetDefaultFolder(int folderType)
    {
        var store = OutlookStore.Load();
        if (folderType != OlFolderContacts || store.Find(store.DefaultContactsFolder) is not { } data)
            throw new COMException($"Standardordner {folderType} nicht vorhanden.");
        return new MAPIFolder(store.DefaultContactsFolder, data);
    }

    public ContactItem GetItemFromID(string entryId)
    {
        foreach (var (path, folder) in OutlookStore.Load().AllFolders())
            if (folder.Items.FirstOrDefault(c => c.EntryID == entryId) is { } item)
            {
                item.FolderPath = path;
                return item;
            }
        throw new COMException($"Element {entryId} nicht gefunden.");
    }
}

public class MAPIFolder
{
    private readonly FolderData _data;

    internal MAPIFolder(string folderPath, FolderData data)
    {
        FolderPath = folderPath;
        _data = data;
    }

    public string Name => _data.Name;
    public string FolderPath { get; }
    public Folders Folders => new(FolderPath, _data.Folders);
    public Items Items => new(FolderPath);
}

public class Folders
{
    private readonly List<MAPIFolder> _folders;

    internal Folders(string parentPath, List<FolderData> folders) =>
        _folders = folders.Select(f => new MAPIFolder((parentPath == "" ? @"\\" : parentPath + @"\") + f.Name, f)).ToList();

    public int Count => _folders.Count;
    public MAPIFolder this[int index] => _folders[index - 1];
}

/// <summary>The folder's contacts as read when the collection was taken.</summary>
public class Items
{
    private readonly string _folderPath;
    private readonly List<ContactItem> _items;

    internal Items(string folderPath)
    {
        _folderPath = folderPath;
        _items = OutlookStore.Load().Find(folderPath)?.Items ?? throw new COMException($"Ordner {folderPath} nicht vorhanden.");
        foreach (var item in _items) item.FolderPath = folderPath;
    }

    public int Count => _items.Count;
    public ContactItem this[int index] => _items[index - 1];

    /// <summary>2 = olContactItem; the new item is stored on its first Save.</summary>
    public ContactItem Add(int itemType) => new() { FolderPath = _folderPath };
}

// The Outlook stand-in's data: folders and contacts in one JSON file under ApplicationData, read
// afresh and written back on every change, so that every instance and run sees the same contacts.
using Newtonsoft.Json;

namespace SelveLor.OutlookStandIn;

internal class OutlookStore
{
    private static readonly object Sync = new();

    public static string StoreFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OutlookStandIn", "store.json");

    public string DefaultContactsFolder { get; set; } = @"\\Persoenliche Ordner\Kontakte";
    public List<FolderData> Folders { get; set; } = new();

    public static OutlookStore Load()
    {
        lock (Sync)
        {
            if (File.Exists(StoreFile))
                return JsonConvert.DeserializeObject<OutlookStore>(File.ReadAllText(StoreFile)) ?? new OutlookStore();
            return new OutlookStore
            {
                Folders = { new FolderData { Name = "Persoenliche Ordner", Folders = { new FolderData { Name = "Kontakte" } } } }
            };
        }
    }

    public static void Change(Action<OutlookStore> change)
    {
        lock (Sync)
        {
            var store = Load();
            change(store);
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile)!);
            File.WriteAllText(StoreFile, JsonConvert.SerializeObject(store, Formatting.Indented));
        }
    }

    /// <summary>Every folder with its path, depth first.</summary>
    public IEnumerable<(string Path, FolderData Folder)> AllFolders()
    {
        var pending = new Stack<(string, FolderData)>(Folders.Select(f => (@"\\" + f.Name, f)));
        while (pending.Count > 0)
        {
            var (path, folder) = pending.Pop();
            yield return (path, folder);
            foreach (var child in folder.Folders) pending.Push((path + @"\" + child.Name, child));
        }
    }

    public FolderData? Find(string folderPath) =>
        AllFolders().FirstOrDefault(f => string.Equals(f.Path, folderPath, StringComparison.OrdinalIgnoreCase)).Folder;
}

internal class FolderData
{
    public string Name { get; set; } = "";
    public List<FolderData> Folders { get; set; } = new();
    public List<ContactItem> Items { get; set; } = new();
}

// Stand-in for an Outlook contact item (COM object model): the properties SelveLor maps, plus
// EntryID, Class, Save and Delete, kept in the stand-in's store file.
using Newtonsoft.Json;

namespace SelveLor.OutlookStandIn;

public class ContactItem
{
    [JsonIgnore] internal string FolderPath { get; set; } = "";
    /// <summary>40 = olContact.</summary>
    [JsonIgnore] public int Class => 40;

    public string EntryID { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string JobTitle { get; set; } = "";
    public string Email1Address { get; set; } = "";
    public string Email2Address { get; set; } = "";
    public string BusinessTelephoneNumber { get; set; } = "";
    public string MobileTelephoneNumber { get; set; } = "";
    public string HomeTelephoneNumber { get; set; } = "";
    public string BusinessFaxNumber { get; set; } = "";
    public string BusinessAddressStreet { get; set; } = "";
    public string BusinessAddressCity { get; set; } = "";
    public string BusinessAddressPostalCode { get; set; } = "";
    public string BusinessAddressState { get; set; } = "";
    public string BusinessAddressCountry { get; set; } = "";
    public string WebPage { get; set; } = "";
    public string Body { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime Birthday { get; set; } = DateTime.MinValue;

    public void Save() => OutlookStore.Change(store =>
    {
        var items = store.Find(FolderPath)?.Items ?? throw new InvalidOperationException($"Ordner {FolderPath} nicht vorhanden.");
        if (EntryID == "") EntryID = Guid.NewGuid().ToString("N").ToUpperInvariant();
        var index = items.FindIndex(c => c.EntryID == EntryID);
        if (index >= 0) items[index] = this;
        else items.Add(this);
    });

    /// <summary>
    /// Removes the item from every folder outright, whereas Outlook's Delete moves it to Deleted
    /// Items.
    /// </summary>
    public void Delete() => OutlookStore.Change(store =>
    {
        foreach (var (_, folder) in store.AllFolders()) folder.Items.RemoveAll(c => c.EntryID == EntryID);
    });
}

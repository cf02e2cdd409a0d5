using SelveLor.Models;
using SelveLor.Services;

namespace SelveLor.Tests;

public class OutlookTests
{
    private const string Kontakte = @"\\Persoenliche Ordner\Kontakte";

    [Fact]
    public void ContactsAreCreatedReadUpdatedAndDeletedThroughOutlook()
    {
        using var outlook = new OutlookContactsService();
        var contact = new UnifiedContact
        {
            FirstName = "Eva", LastName = "Berg", Company = "Acme", JobTitle = "Chefin", Email = "eva@acme.de", EmailSecondary = "eva@privat.de",
            PhoneWork = "030 1", PhoneMobile = "0171 2", PhoneHome = "030 3", Fax = "030 4", Street = "Weg 1", City = "Berlin",
            PostalCode = "10115", State = "BE", Country = "DE", Website = "acme.de", Notes = "Notiz", Salutation = "Frau", Birthday = "1980-02-03"
        };
        var created = outlook.CreateContact(contact, Kontakte);
        Assert.NotEqual("", created.OutlookEntryId);

        var read = Assert.Single(outlook.GetContacts(Kontakte), c => c.OutlookEntryId == created.OutlookEntryId);
        // Every vCard field except Title must survive the round trip.
        foreach (var field in UnifiedContact.VcardFelder.Where(f => f != nameof(UnifiedContact.Title)))
            Assert.Equal(typeof(UnifiedContact).GetProperty(field)!.GetValue(contact), typeof(UnifiedContact).GetProperty(field)!.GetValue(read));
        Assert.Contains(created.OutlookEntryId, File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OutlookStandIn", "store.json")));

        read.City = "Bonn";
        Assert.Equal("Bonn", outlook.UpdateContact(read.OutlookEntryId, read).City);
        // An empty folder path reads the default contacts folder.
        Assert.Equal("Bonn", outlook.GetContacts("").Single(c => c.OutlookEntryId == read.OutlookEntryId).City);

        Assert.True(outlook.DeleteContact(read.OutlookEntryId));
        // A second delete of the same id returns false.
        Assert.False(outlook.DeleteContact(read.OutlookEntryId));
        Assert.DoesNotContain(outlook.GetContacts(Kontakte), c => c.OutlookEntryId == read.OutlookEntryId);
    }

    [Fact]
    public void AnUnknownFolderFailsLoudly()
    {
        using var outlook = new OutlookContactsService();
        Assert.ThrowsAny<Exception>(() => outlook.GetContacts(@"\\Persoenliche Ordner\Gibtsnicht"));
        // An unknown folder makes reading throw, but makes creating return null.
        Assert.Null(outlook.CreateContact(new UnifiedContact { FirstName = "X" }, @"\\Gibtsnicht"));
    }
}

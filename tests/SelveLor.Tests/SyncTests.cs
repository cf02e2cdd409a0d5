using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using SelveLor.Models;
using SelveLor.Services;
using SelveLor.Stubs;

namespace SelveLor.Tests;

public class SyncTests : IDisposable
{
    internal const string Kontakte = @"\\Persoenliche Ordner\Kontakte";
    private readonly PhoneServer _server = StartServer();
    private readonly OutlookContactsService _outlook = new();
    private readonly ProfileManager _profiles = new();
    private readonly string _shared = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public SyncTests()
    {
        // This removes the persisted store.json so that each test starts without Outlook contacts
        // left over from earlier tests.
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OutlookStandIn", "store.json"));
        // Each test gets its own temporary shared directory, where conflict files and sync.lock
        // are written.
        new UserSettings { SharedDirectory = _shared }.Save();
    }

    public void Dispose()
    {
        _server.Stop();
        _outlook.Dispose();
    }

    internal static PhoneServer StartServer()
    {
        // Port 0 lets the OS choose a free loopback port; the probe is stopped at once so that
        // PhoneServer can bind the same port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new PhoneServer(port, [("anna", "geheim"), ("bert", "pw")], ["Kunden"]);
        server.Start();
        return server;
    }

    /// <summary>
    /// Static so profiles can be built without registering them. Profile() below also adds them to
    /// _profiles, which mappings and LastSync rely on.
    /// </summary>
    internal static SyncProfile NewProfile(int port, SyncDirection direction = SyncDirection.Bidirectional, PhoneSystem system = PhoneSystem.Cyteren,
        string password = "geheim", RemoteAddressBook? book = null) => new()
    {
        Id = new ProfileManager().GenerateId(), Name = "Test " + direction, SyncDirection = direction, OutlookFolderPath = Kontakte,
        Connection = new SystemConnection { System = system, Host = "127.0.0.1", Port = port, UseSsl = false, LoginId = "anna", Password = password },
        AddressBook = book ?? new RemoteAddressBook { Name = "Zentrales Adressbuch", Type = "central", TagId = "1" }
    };

    private SyncProfile Profile(SyncDirection direction = SyncDirection.Bidirectional, PhoneSystem system = PhoneSystem.Cyteren, string password = "geheim", RemoteAddressBook? book = null)
    {
        var profile = NewProfile(_server.Port, direction, system, password, book);
        _profiles.AddProfile(profile);
        return profile;
    }

    private static async Task<SyncResult> Sync(SyncProfile profile)
    {
        var engine = new SyncEngine();
        // This runs through the coordinator so the shared-directory lock applies. Result is only
        // dereferenced on the assumption that the run was not skipped.
        var outcome = await new SyncCoordinator().RunAsync(profile, () => engine.SyncProfileAsync(profile), null);
        return outcome.Result!;
    }

    private static async Task<IContactBackend> Backend(SyncProfile profile)
    {
        var backend = ContactBackendFactory.Create(profile.Connection);
        Assert.True(await backend.LoginAsync());
        return backend;
    }

    private static async Task<UnifiedContact> AddRemote(SyncProfile profile, UnifiedContact contact)
    {
        // Each helper logs in on a fresh backend and disposes it afterwards.
        using var backend = await Backend(profile);
        return (await backend.CreateContactAsync(contact, profile.AddressBook))!;
    }

    private static async Task<List<UnifiedContact>> Remote(SyncProfile profile)
    {
        using var backend = await Backend(profile);
        return await backend.GetContactsAsync(profile.AddressBook);
    }

    private List<UnifiedContact> Outlook() => _outlook.GetContacts(Kontakte);

    [Fact]
    public async Task BidirectionalSyncCreatesChangesMergesAndDeletes()
    {
        var profile = Profile();
        var eva = _outlook.CreateContact(new UnifiedContact { FirstName = "Eva", LastName = "Berg", Email = "eva@acme.de", City = "Berlin", JobTitle = "Leiterin", Salutation = "Frau", Birthday = "1980-02-03" }, Kontakte);
        var bob = await AddRemote(profile, new UnifiedContact { FirstName = "Bob", LastName = "Kern", PhoneWork = "030 555555" });

        var first = await Sync(profile);
        // The first run creates one contact in each direction, Eva remotely and Bob in Outlook,
        // giving 2.
        Assert.Equal((2, 0), (first.Created, first.Errors));
        Assert.Equal(2, _profiles.GetMappings(profile.Id).Count);
        Assert.Contains(Outlook(), c => c.FirstName == "Bob" && c.PhoneWork == "030 555555");
        var evaRemote = Assert.Single(await Remote(profile), c => c.FirstName == "Eva");
        Assert.Equal(("Berlin", "Leiterin", "Frau", "1980-02-03"), (evaRemote.City, evaRemote.JobTitle, evaRemote.Salutation, evaRemote.Birthday));
        Assert.NotEqual("", _profiles.GetProfile(profile.Id)!.LastSync);

        eva.City = "Bonn";
        _outlook.UpdateContact(eva.OutlookEntryId, eva);
        await Sync(profile);
        Assert.Equal("Bonn", (await Remote(profile)).Single(c => c.FirstName == "Eva").City);

        // Both sides change Notes, so Outlook should win that field. The remote-only PhoneMobile
        // change should still merge, and the losing remote value should be written to a file under
        // the shared "conflicts" directory.
        eva.Notes = "aus Outlook";
        _outlook.UpdateContact(eva.OutlookEntryId, eva);
        evaRemote = (await Remote(profile)).Single(c => c.FirstName == "Eva");
        evaRemote.Notes = "aus der Anlage";
        evaRemote.PhoneMobile = "0171 999999";
        using (var backend = await Backend(profile)) await backend.UpdateContactAsync(evaRemote.CyterenId, evaRemote, profile.AddressBook);
        var merged = await Sync(profile);
        var conflict = Assert.Single(merged.Conflicts);
        Assert.Equal(("Notes", "Outlook"), (conflict.FieldKey, conflict.Winner));
        var evaOutlook = Outlook().Single(c => c.FirstName == "Eva");
        Assert.Equal(("aus Outlook", "0171 999999"), (evaOutlook.Notes, evaOutlook.PhoneMobile));
        Assert.Equal("aus Outlook", (await Remote(profile)).Single(c => c.FirstName == "Eva").Notes);
        Assert.Contains("aus der Anlage", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_shared, "conflicts")))));

        // Each side deletes a different contact. The sync must carry both deletions across and
        // drop their mappings.
        _outlook.DeleteContact(eva.OutlookEntryId);
        using (var backend = await Backend(profile)) Assert.True(await backend.DeleteContactAsync(bob.CyterenId));
        await Sync(profile);
        Assert.Empty(Outlook());
        Assert.Empty(await Remote(profile));
        Assert.Empty(_profiles.GetMappings(profile.Id));
    }

    [Fact]
    public async Task ReplaceModesRemoveTargetOnlyContactsButNeverEmptyTheTarget()
    {
        var toCyteren = Profile(SyncDirection.OutlookToCyteren);
        await AddRemote(toCyteren, new UnifiedContact { FirstName = "Nur", LastName = "Anlage" });
        // With the Outlook folder still empty, the one-way replace must leave the remote-only
        // contact in place rather than wipe the target.
        var guarded = await Sync(toCyteren);
        Assert.Equal(0, guarded.Updated);
        Assert.Single(await Remote(toCyteren));

        _outlook.CreateContact(new UnifiedContact { FirstName = "Eva", Email = "eva@acme.de" }, Kontakte);
        // This matches the Outlook Eva by email despite the different case, so the remote contact
        // takes Eva's name instead of becoming a second entry.
        await AddRemote(toCyteren, new UnifiedContact { LastName = "Berg", Email = "EVA@acme.de" });
        await Sync(toCyteren);
        var remote = Assert.Single(await Remote(toCyteren));
        Assert.Equal(("Eva", "eva@acme.de"), (remote.FirstName, remote.Email));

        var toOutlook = Profile(SyncDirection.CyterenToOutlook);
        _outlook.CreateContact(new UnifiedContact { FirstName = "Nur", LastName = "Outlook" }, Kontakte);
        await AddRemote(toOutlook, new UnifiedContact { FirstName = "Bob", LastName = "Kern" });
        await Sync(toOutlook);
        // Both profiles use the same central address book, so the remote side still holds Eva from
        // the first profile. "Nur Outlook" is removed, and Outlook ends with exactly Bob and Eva.
        Assert.Equal(["Bob", "Eva"], Outlook().Select(c => c.FirstName).OrderBy(n => n));
    }

    [Fact]
    public async Task FonariaProfileSyncsBothWaysAndBothSystemsListTheirBooks()
    {
        var books = new List<RemoteAddressBook>();
        foreach (var system in new[] { PhoneSystem.Fonaria, PhoneSystem.Cyteren })
            using (var backend = await Backend(NewProfile(_server.Port, system: system)))
                books.AddRange(await backend.GetAddressBooksAsync());
        // Fonaria's books come first because that system is queried first in the loop above.
        Assert.Equal(["user:u1", "user:u2", "shared:shared", "central:1", "user:p1", "tag:t3"], books.Select(b => b.Type + ":" + b.TagId));

        var profile = Profile(system: PhoneSystem.Fonaria, book: books.Single(b => b.TagId == "shared"));
        _outlook.CreateContact(new UnifiedContact { FirstName = "Eva", PhoneMobile = "0171 1234567", Street = "Weg 1", City = "Ulm" }, Kontakte);
        using (var fonaria = new FonariaApiClient(profile.Connection))
        {
            Assert.True(await fonaria.LoginAsync());
            await fonaria.CreateContactAsync(new UnifiedContact { FirstName = "Bob", Email = "bob@x.de" }, profile.AddressBook);
        }

        var result = await Sync(profile);

        Assert.Equal((2, 0), (result.Created, result.Errors));
        Assert.Contains(Outlook(), c => c.FirstName == "Bob" && c.Email == "bob@x.de");
        Assert.Contains(await Remote(profile), c => c.FirstName == "Eva" && c.PhoneMobile == "0171 1234567" && c.City == "Ulm");

        // These raw REST calls check fields that UnifiedContact carries no property for.
        // Department and the address "art" must survive a sync that writes Ida back after an
        // Outlook email change.
        using var web = new WebClient { BaseAddress = $"http://127.0.0.1:{_server.Port}/api/v1/" };
        web.Headers["Authorization"] = "Bearer " + JObject.Parse(web.UploadString("auth/login", "{\"username\":\"anna\",\"password\":\"geheim\"}"))["access_token"];
        var idaId = (string)JObject.Parse(web.UploadString("addressbooks/shared/contacts",
            "{\"first_name\":\"Ida\",\"department\":\"Einkauf\",\"addresses\":[{\"art\":\"home\",\"ort\":\"Jena\"}]}"))["id"]!;
        await Sync(profile);
        var ida = Outlook().Single(c => c.FirstName == "Ida");
        ida.Email = "ida@x.de";
        _outlook.UpdateContact(ida.OutlookEntryId, ida);
        await Sync(profile);
        var idaRaw = JObject.Parse(web.DownloadString("addressbooks/shared/contacts/" + idaId));
        Assert.Equal(("ida@x.de", "Einkauf", "home:Jena"), ((string)idaRaw["emails"]![0]!["value"]!, (string)idaRaw["department"]!, string.Join(",", idaRaw["addresses"]!.Select(a => a["art"] + ":" + a["ort"]))));

        using var fonaria2 = new FonariaApiClient(profile.Connection);
        Assert.True(await fonaria2.LoginAsync());
        await fonaria2.GetContactsAsync(profile.AddressBook);
        await fonaria2.CreateContactAsync(new UnifiedContact { FirstName = "Jo" }, books[0]);
        Assert.True(await fonaria2.DeleteContactAsync(idaId));
    }

    [Fact]
    public async Task AnOutlookContactIsLinkedToOnlyOneOfTwoMatchingRemoteContacts()
    {
        var profile = Profile();
        var udo = _outlook.CreateContact(new UnifiedContact { FirstName = "Udo", LastName = "Lang" }, Kontakte);
        await AddRemote(profile, new UnifiedContact { FirstName = "Udo", LastName = "Lang", City = "Ulm" });
        await AddRemote(profile, new UnifiedContact { FirstName = "Udo", LastName = "Lang", City = "Bonn" });

        await Sync(profile);

        // One remote Udo links to the existing Outlook Udo and the other is created as a new
        // Outlook contact. The count of 2 and the single mapping show the Outlook contact is not
        // linked twice.
        Assert.Equal(2, Outlook().Count);
        Assert.Single(_profiles.GetMappings(profile.Id), m => m.OutlookEntryId == udo.OutlookEntryId);
    }

    [Fact]
    public async Task AWrongPasswordStopsTheSyncBeforeAnythingIsWritten()
    {
        _outlook.CreateContact(new UnifiedContact { FirstName = "Eva" }, Kontakte);
        var profile = Profile(password: "falsch");

        var result = await Sync(profile);

        Assert.Equal("Cyteren-Login fehlgeschlagen", Assert.Single(result.ErrorMessages));
        Assert.Empty(_profiles.GetMappings(profile.Id));
        // This checks with a profile using the correct password, because the failed profile cannot
        // log in to confirm that nothing reached the remote side.
        Assert.Empty(await Remote(Profile()));
    }

    [Fact]
    public async Task DedupeAnalyzesWithoutWritingThenMergesAndDeletesDuplicates()
    {
        var profile = Profile();
        _outlook.CreateContact(new UnifiedContact { FirstName = "Eva", Email = "eva@acme.de" }, Kontakte);
        _outlook.CreateContact(new UnifiedContact { LastName = "Berg", Email = "EVA@acme.de", City = "Ulm" }, Kontakte);
        await AddRemote(profile, new UnifiedContact { FirstName = "Bob", LastName = "Kern", PhoneWork = "030 555555" });
        await AddRemote(profile, new UnifiedContact { FirstName = "Bob", LastName = "Kern", Company = "Kern GmbH" });
        var dedupe = new DedupeService();

        var plan = await dedupe.AnalyzeAsync(profile);
        // Analysis alone must leave both sides untouched, as the two counts below confirm.
        Assert.Equal((1, 1, 1, 1), (plan.RemoteGroups.Count, plan.RemoteDeletions, plan.OutlookGroups.Count, plan.OutlookDeletions));
        Assert.Equal(2, Outlook().Count);
        Assert.Equal(2, (await Remote(profile)).Count);

        DedupeService.DedupeReport? report = null;
        Assert.True(await new SyncCoordinator().RunExclusiveAsync(async () => report = await dedupe.ExecuteAsync(profile), null));
        Assert.Equal((1, 1, 0), (report!.RemoteDeleted, report.OutlookDeleted, report.Errors));
        var eva = Assert.Single(Outlook());
        // The survivor of each duplicate group keeps the fields of the deleted contact, here City
        // from Outlook and PhoneWork plus Company from the remote side.
        Assert.Equal("Ulm", eva.City);
        var bob = Assert.Single(await Remote(profile));
        Assert.Equal(("030 555555", "Kern GmbH"), (bob.PhoneWork, bob.Company));
    }

    [Fact]
    public async Task ASecondRunWhileOneIsRunningIsSkipped()
    {
        var profile = Profile();
        var release = new TaskCompletionSource<SyncResult>();
        var coordinator = new SyncCoordinator();
        // This run is deliberately not awaited; the unfinished TaskCompletionSource holds it open,
        // so the calls below see a sync in progress.
        var running = coordinator.RunAsync(profile, () => release.Task, null);

        var second = await coordinator.RunAsync(profile, () => Task.FromResult(new SyncResult()), null);
        Assert.True(second.Skipped);
        Assert.False(await coordinator.RunExclusiveAsync(() => Task.CompletedTask, null));
        // While a run is active, the coordinator's lock file lives in the shared directory set up
        // in the constructor, and it is removed once the run finishes.
        Assert.True(File.Exists(Path.Combine(_shared, "sync.lock")));

        release.SetResult(new SyncResult());
        Assert.False((await running).Skipped);
        Assert.False(File.Exists(Path.Combine(_shared, "sync.lock")));
    }
}

using Newtonsoft.Json;
using SelveLor.Models;
using SelveLor.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelveLor.Tests;

/// <summary>
/// Tests run one at a time across the assembly because they and FormTests share static paths such
/// as Logger.LogFilePath and UserSettings.
/// </summary>
public class CoreTests
{
    /// <summary>
    /// Each call gives a new, unique temp folder, so lock and notice files from earlier runs cannot
    /// interfere; the folder is never removed.
    /// </summary>
    private static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void MatcherAppliesItsFourRulesAndRefusesTheRest()
    {
        // Equal e-mails match regardless of case, even when last names differ.
        Assert.True(ContactMatcher.IsMatch(new UnifiedContact { Email = "A@x.de", LastName = "A" }, new UnifiedContact { Email = "a@X.de", LastName = "B" }));
        // First and last name match regardless of case when one side has no e-mail.
        Assert.True(ContactMatcher.IsMatch(new UnifiedContact { FirstName = "Eva", LastName = "Berg", Email = "e@x.de" }, new UnifiedContact { FirstName = "eva", LastName = "BERG" }));
        // Two different e-mails veto an otherwise equal name.
        Assert.False(ContactMatcher.IsMatch(new UnifiedContact { FirstName = "Eva", LastName = "Berg", Email = "e@x.de" }, new UnifiedContact { FirstName = "Eva", LastName = "Berg", Email = "f@x.de" }));
        // Company plus phone matches across fields once numbers are normalised: "+49 30 123456"
        // and "030/123456" count as the same number.
        Assert.True(ContactMatcher.IsMatch(new UnifiedContact { Company = "Acme", PhoneWork = "+49 30 123456" }, new UnifiedContact { Company = "ACME", Fax = "030/123456" }));
        // Same company and number, but different last names refuse the match.
        Assert.False(ContactMatcher.IsMatch(new UnifiedContact { Company = "Acme", LastName = "A", PhoneWork = "030123456" }, new UnifiedContact { Company = "Acme", LastName = "B", PhoneWork = "030123456" }));
        // A phone number alone matches across mobile and home: "0049 171 12345" equals
        // "0171-12345".
        Assert.True(ContactMatcher.IsMatch(new UnifiedContact { PhoneMobile = "0049 171 12345" }, new UnifiedContact { PhoneHome = "0171-12345" }));
        // A four-digit number alone is not enough.
        Assert.False(ContactMatcher.IsMatch(new UnifiedContact { PhoneMobile = "1234" }, new UnifiedContact { PhoneHome = "1234" }));

        var second = new UnifiedContact { Email = "x@y.de" };
        // The matching candidate object itself is returned, not a copy.
        Assert.Same(second, ContactMatcher.FindMatch(new UnifiedContact { Email = "X@y.de" }, [new UnifiedContact { Email = "z@y.de" }, second]));
        Assert.Null(ContactMatcher.FindMatch(second, []));
    }

    [Fact]
    public void MergerTakesOneSidedChangesAndRecordsTwoSidedConflicts()
    {
        var baseline = new UnifiedContact { FirstName = "Eva", City = "Berlin", PhoneWork = "030 123456", Notes = "alt" };
        var outlook = new UnifiedContact { OutlookEntryId = "O1", FirstName = "Eva", City = "Hamburg", PhoneWork = "+49 30 123456", Notes = "outlook" };
        var cyteren = new UnifiedContact { CyterenId = "C1", FirstName = "Eva", City = "Berlin", PhoneWork = "030 999999", Notes = "anlage" };

        // Both baselines are the same. City changed only in Outlook and PhoneWork only in Cyteren,
        // so both are taken. Outlook's "+49 30 123456" normalises to the baseline number and does
        // not count as a change. Notes changed on both sides and becomes the one conflict, which
        // Outlook wins.
        var (merged, conflicts) = ContactMerger.Merge(baseline, baseline, outlook, cyteren, outlookWins: true);

        Assert.Equal(("O1", "C1", "Hamburg", "030 999999", "outlook"), (merged.OutlookEntryId, merged.CyterenId, merged.City, merged.PhoneWork, merged.Notes));
        var conflict = Assert.Single(conflicts);
        Assert.Equal(("C1", "Notes", "outlook", "anlage", "Outlook"), (conflict.CyterenId, conflict.FieldKey, conflict.OutlookValue, conflict.CyterenValue, conflict.Winner));
        Assert.Contains("Eva", conflict.ToString());
        Assert.Contains("anlage", conflict.ToString());

        // Null baselines stand for a first sync. A field set on only one side is taken from that
        // side: City from Outlook, Company from Cyteren. Notes differs on both sides and still
        // conflicts, and with outlookWins false "anlage" wins.
        var (first, firstConflicts) = ContactMerger.Merge(null!, null!, outlook, new UnifiedContact { FirstName = "Eva", Company = "Acme", Notes = "anlage" }, outlookWins: false);
        Assert.Equal(("Hamburg", "Acme", "anlage"), (first.City, first.Company, first.Notes));
        Assert.Equal("Notes", Assert.Single(firstConflicts).FieldKey);
    }

    [Fact]
    public void FillEmptyIntoFillsOnlyEmptyFieldsFromTheFirstSourceWithAValue()
    {
        var target = new UnifiedContact { FirstName = "Eva", City = "" };
        // FirstName stays "Eva". City comes from the first source with a value, "Bonn" and not
        // "Ulm". The empty Email of the first source is skipped.
        var changed = ContactMerger.FillEmptyInto(target, [new UnifiedContact { FirstName = "Other", Email = "" }, new UnifiedContact { City = "Bonn", Email = "e@x.de" }, new UnifiedContact { City = "Ulm" }]);
        Assert.True(changed);
        Assert.Equal(("Eva", "Bonn", "e@x.de"), (target.FirstName, target.City, target.Email));
        // Returns false when no empty field gets a value.
        Assert.False(ContactMerger.FillEmptyInto(target, [new UnifiedContact { FirstName = "X" }]));
    }

    [Fact]
    public void ProfileManagerStoresProfilesAndMappings()
    {
        var pm = new ProfileManager();
        var id = pm.GenerateId();
        pm.AddProfile(new SyncProfile
        {
            Id = id, Name = "Buero", SyncDirection = SyncDirection.CyterenToOutlook,
            Connection = new SystemConnection { System = PhoneSystem.Fonaria, Host = "pbx", Port = 8080, LoginId = "u" },
            AddressBook = new RemoteAddressBook { Name = "Firma", TagId = "7" }
        });
        var loaded = pm.GetProfile(id)!;
        Assert.Equal(("Buero", SyncDirection.CyterenToOutlook, PhoneSystem.Fonaria, 8080, "7"),
            (loaded.Name, loaded.SyncDirection, loaded.Connection.System, loaded.Connection.Port, loaded.AddressBook.TagId));

        loaded.Name = "Zentrale";
        pm.UpdateProfile(loaded);
        Assert.Equal("Zentrale", pm.GetProfile(id)!.Name);

        pm.AddOrUpdateMapping(new SyncMapping { ProfileId = id, OutlookEntryId = "O1", CyterenId = "C1", LastOutlook = new UnifiedContact { City = "Ulm" } });
        // The same profile and Cyteren id replace the earlier mapping, even with a different
        // Outlook id.
        pm.AddOrUpdateMapping(new SyncMapping { ProfileId = id, OutlookEntryId = "O2", CyterenId = "C1" });
        var mapping = Assert.Single(pm.GetMappings(id));
        Assert.Equal("O2", mapping.OutlookEntryId);

        pm.DeleteProfile(id);
        Assert.Null(pm.GetProfile(id));
        // Deleting a profile also drops its mappings.
        Assert.Empty(pm.GetMappings(id));
    }

    [Fact]
    public void LoggerPrunesOldEntriesButKeepsContinuationLines()
    {
        Logger.Clear();
        // A 40-day-old stamped entry is followed by an unstamped continuation line. The test
        // expects the entry to go and the continuation line to stay.
        File.WriteAllLines(Logger.LogFilePath, [$"[{DateTime.Now.AddDays(-40):yyyy-MM-dd HH:mm:ss}] alt", "Fortsetzung"]);
        Logger.Log("neu");
        Logger.PruneOlderThan(30);
        var text = Logger.ReadAll();
        Assert.DoesNotContain("alt", text);
        Assert.Contains("Fortsetzung", text);
        // Log prefixes each entry with a bracketed timestamp.
        Assert.Contains("] neu", text);
        Logger.Clear();
        Assert.Equal("", Logger.ReadAll());
    }

    [Fact]
    public void ConflictNotifierShowsOtherHostsNoticesOnceAndOnlyForOwnContacts()
    {
        var shared = NewDir();
        var notifier = new ConflictNotifier();
        // A notice written by this host must never come back from GetPending, even though "own" is
        // in the local contacts.
        notifier.Write(shared, [new FieldConflict { CyterenId = "own", FieldKey = "City", OutlookValue = "A", CyterenValue = "B", Winner = "Outlook" }]);
        var conflicts = Path.Combine(shared, "conflicts");
        void Notice(string id, string cyterenId) => File.WriteAllText(Path.Combine(conflicts, id + ".json"), JsonConvert.SerializeObject(new ConflictNotice
        {
            Id = id, ByHost = "ANDERER-PC", ByUser = "kim", TimestampUtc = DateTime.UtcNow.ToString("o"),
            CyterenId = cyterenId, FieldKey = "City", OutlookValue = "Hamburg", CyterenValue = "Bremen", Winner = "Outlook"
        }));
        Notice("n1", "C1");
        Notice("n2", "C2");
        // Only n1 should show. C2 is not a local contact. C3's local City already equals the
        // notice's Outlook value except for case.
        Notice("n3", "C3");
        var mine = new Dictionary<string, UnifiedContact>
        {
            ["own"] = new UnifiedContact(), ["C1"] = new UnifiedContact { City = "Ulm" }, ["C3"] = new UnifiedContact { City = "hamburg" }
        };

        var pending = notifier.GetPending(shared, mine);

        var shown = Assert.Single(pending);
        Assert.Equal("n1", shown.Id);
        Assert.Contains("kim", shown.ToString());
        Assert.Contains("ANDERER-PC", shown.ToString());
        // A notice once returned is not returned again.
        Assert.Empty(notifier.GetPending(shared, mine));
    }

    [Fact]
    public void SyncLockIsTakenRefusedWithItsHolderAndFreed()
    {
        var dir = NewDir();
        var first = SyncLock.TryAcquire(dir, out _);
        Assert.NotNull(first);
        // The holder text comes back only when the lock is refused.
        Assert.Null(SyncLock.TryAcquire(dir, out var holder));
        Assert.StartsWith($"{Environment.MachineName}\\{Environment.UserName}", holder);
        first!.Dispose();
        // Disposing the lock deletes its file.
        Assert.False(File.Exists(Path.Combine(dir, "sync.lock")));

        using var second = SyncLock.TryAcquire(dir, out _);
        // A lock last written 31 minutes ago is taken over even though its holder was never
        // disposed.
        File.SetLastWriteTimeUtc(Path.Combine(dir, "sync.lock"), DateTime.UtcNow.AddMinutes(-31));
        using var takenOver = SyncLock.TryAcquire(dir, out _);
        Assert.NotNull(takenOver);
    }
}

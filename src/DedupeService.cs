/*
 * Finds groups of duplicate contacts on the phone-system side and in the Outlook folder, keeps one
 * survivor per group, fills the survivor's empty catalog fields from the other members and deletes
 * those other members. AnalyzeAsync only reads both sides and returns a DedupePlan for preview,
 * while ExecuteAsync reads and groups again, writes a survivor only when FillEmptyInto changed it,
 * then deletes its duplicates and finally drops stored mappings that point at deleted ids. Both
 * methods build sets of mapped ids from the profile's mappings, and a contact whose id is in that
 * set is preferred as survivor. The remote side is finished within one login session before the
 * Outlook side is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelveLor.Models;

namespace SelveLor.Services
{
    /// <summary>
    /// Einmal-Zusammenfuehrung gesichteter Dubletten: Gruppen identischer
    /// Anlage-/Outlook-Kontakte (ContactMatcher) werden in einen Ueberlebenden mit
    /// vervollstaendigtem Inhalt zusammengefuehrt; die uebrigen Exemplare werden geloescht.
    /// Symmetrisch fuer beide Seiten, eigenstaendiger Lauf.
    /// </summary>
    public class DedupeService
    {
        /// <summary>
        /// Both progress text and the backend's OnDebug output arrive here through Log; with no
        /// subscriber the messages are simply dropped.
        /// </summary>
        public event Action<string> OnProgress;
        private void Log(string m) => OnProgress?.Invoke(m);

        private readonly ProfileManager _profileManager = new ProfileManager();
        private readonly OutlookContactsService _outlookService = new OutlookContactsService();

        /// <summary>Eine Dublettengruppe: Ueberlebender + abzubauende Exemplare.</summary>
        public class DupGroup
        {
            public UnifiedContact Survivor;
            public List<UnifiedContact> Duplicates = new List<UnifiedContact>();
        }

        public class DedupePlan
        {
            public List<DupGroup> RemoteGroups = new List<DupGroup>();
            public List<DupGroup> OutlookGroups = new List<DupGroup>();
            /// <summary>
            /// Survivors are not counted, only their duplicates: groups of three and two members
            /// give 2 + 1 = 3 planned deletions.
            /// </summary>
            public int RemoteDeletions => RemoteGroups.Sum(g => g.Duplicates.Count);
            public int OutlookDeletions => OutlookGroups.Sum(g => g.Duplicates.Count);
            /// <summary>
            /// GroupDuplicates only emits groups with at least two members, so any group here means
            /// at least one planned deletion.
            /// </summary>
            public bool HasWork => RemoteGroups.Count > 0 || OutlookGroups.Count > 0;
        }

        public class DedupeReport
        {
            /// <summary>
            /// The Merged counters count groups whose delete loop ran, even if some deletes in it
            /// returned false; the Deleted counters count only successful deletes.
            /// </summary>
            public int RemoteMerged, RemoteDeleted, OutlookMerged, OutlookDeleted, Errors;
            public List<string> Messages = new List<string>();
        }

        /// <summary>
        /// Ein Kontakt gehoert zu einer Gruppe, sobald er zu irgendeinem bisherigen Mitglied passt
        /// (transitiv); paarweiser Scan in O(n^2).
        /// </summary>
        private static List<DupGroup> GroupDuplicates(List<UnifiedContact> contacts,
                                                      Func<UnifiedContact, bool> isMapped)
        {
            var res = new List<DupGroup>();
            if (contacts == null) return res;
            // A contact flagged here already belongs to a group, so each contact ends up in at
            // most one group and is never the outer seed again.
            var used = new bool[contacts.Count];
            for (int i = 0; i < contacts.Count; i++)
            {
                if (used[i]) continue;
                var members = new List<UnifiedContact> { contacts[i] };
                used[i] = true;
                for (int j = i + 1; j < contacts.Count; j++)
                {
                    if (used[j]) continue;
                    // Testing against every member so far chains matches: with A~B and B~C, B
                    // joins at j=1 and C then joins at j=2 through B, even if A and C do not match
                    // directly.
                    if (members.Any(m => ContactMatcher.IsMatch(m, contacts[j])))
                    {
                        members.Add(contacts[j]);
                        used[j] = true;
                    }
                }
                // A contact with no match forms a one-member list and yields no group.
                if (members.Count > 1)
                {
                    // zugeordneter Kontakt gewinnt als Ueberlebender (ein Folge-Sync nutzt die
                    // etablierte Identitaet), danach der mit den meisten befuellten Feldern
                    var survivor = ChooseSurvivor(members, isMapped);
                    res.Add(new DupGroup
                    {
                        Survivor = survivor,
                        Duplicates = members.Where(m => m != survivor).ToList()
                    });
                }
            }
            return res;
        }

        /// <summary>
        /// Mapped contacts sort first and then those with more filled catalog fields; a mapped
        /// contact with 3 filled fields beats an unmapped one with 10, and on a full tie the
        /// earliest member in list order wins because the sort is stable.
        /// </summary>
        private static UnifiedContact ChooseSurvivor(List<UnifiedContact> members, Func<UnifiedContact, bool> isMapped)
            => members.OrderByDescending(m => isMapped(m) ? 1 : 0)
                      .ThenByDescending(m => ContactMerger.FilledFieldCount(m))
                      .First();

        /// <summary>Nur Beobachten - KEINE Schreiboperationen (GUI-Vorschau).</summary>
        public async Task<DedupePlan> AnalyzeAsync(SyncProfile profile)
        {
            var plan = new DedupePlan();
            var mappings = _profileManager.GetMappings(profile.Id);
            // Empty ids are left out, so a contact with an empty id never counts as mapped.
            var mappedCyteren = new HashSet<string>(mappings.Where(m => !string.IsNullOrEmpty(m.CyterenId))
                .Select(m => m.CyterenId));
            var mappedOutlook = new HashSet<string>(mappings.Where(m => !string.IsNullOrEmpty(m.OutlookEntryId))
                .Select(m => m.OutlookEntryId));

            Log("Lade Outlook-Kontakte...");
            var outlookContacts = _outlookService.GetContacts(profile.OutlookFolderPath);

            Log($"Verbinde mit {profile.Connection.System}...");
            using (var backend = ContactBackendFactory.Create(profile.Connection))
            {
                backend.OnDebug += Log;
                // A failed login throws, so no plan is returned at all.
                if (!await backend.LoginAsync()) throw new Exception("Login an der Telefonanlage fehlgeschlagen.");

                Log("Lade Kontakte der Telefonanlage...");
                var remoteContacts = await backend.GetContactsAsync(profile.AddressBook);
                // Grouping needs no connection, so the session is closed right after loading.
                await backend.LogoutAsync();

                plan.RemoteGroups = GroupDuplicates(remoteContacts, c => mappedCyteren.Contains(c.CyterenId));
                plan.OutlookGroups = GroupDuplicates(outlookContacts, c => mappedOutlook.Contains(c.OutlookEntryId));
            }

            Log($"Analyse fertig: Anlage {plan.RemoteGroups.Count} Gruppe(n)/{plan.RemoteDeletions} zu loeschen, " +
                $"Outlook {plan.OutlookGroups.Count} Gruppe(n)/{plan.OutlookDeletions} zu loeschen.");
            return plan;
        }

        public async Task<DedupeReport> ExecuteAsync(SyncProfile profile)
        {
            var report = new DedupeReport();
            // bestehende Zuordnungen VOR dem ersten Schreiben lesen
            var mappings = _profileManager.GetMappings(profile.Id);
            var mappedCyteren = new HashSet<string>(mappings.Where(m => !string.IsNullOrEmpty(m.CyterenId))
                .Select(m => m.CyterenId));
            var mappedOutlook = new HashSet<string>(mappings.Where(m => !string.IsNullOrEmpty(m.OutlookEntryId))
                .Select(m => m.OutlookEntryId));
            // Only ids whose delete succeeded are collected here; they decide which mappings are
            // pruned at the end.
            var deletedCyterenIds = new HashSet<string>();
            var deletedOutlookIds = new HashSet<string>();

            // Outlook contacts are read before any remote write happens.
            var outlookContacts = _outlookService.GetContacts(profile.OutlookFolderPath);

            // Anlage
            using (var backend = ContactBackendFactory.Create(profile.Connection))
            {
                backend.OnDebug += Log;
                if (!await backend.LoginAsync()) throw new Exception("Login an der Telefonanlage fehlgeschlagen.");
                var contacts = await backend.GetContactsAsync(profile.AddressBook);
                foreach (var g in GroupDuplicates(contacts, c => mappedCyteren.Contains(c.CyterenId)))
                {
                    try
                    {
                        // FillEmptyInto changes the survivor in memory; the backend update is sent
                        // only when at least one field was filled.
                        bool dirty = ContactMerger.FillEmptyInto(g.Survivor, g.Duplicates);
                        bool updated = true;
                        if (dirty)
                        {
                            var fresh = await backend.UpdateContactAsync(g.Survivor.CyterenId, g.Survivor,
                                profile.AddressBook);
                            // An update returning null counts as failure.
                            updated = fresh != null;
                        }
                        // If the survivor could not be updated, its duplicates are kept, so the
                        // values they alone hold are not lost.
                        if (!updated)
                        {
                            report.Errors++; report.Messages.Add($"Anlage: '{g.Survivor.DisplayName}' konnte nicht ergaenzt werden - Gruppe uebersprungen.");
                            continue;
                        }
                        foreach (var dup in g.Duplicates)
                        {
                            // A delete returning false is neither counted nor pruned from the
                            // mappings, and the loop moves on to the next duplicate.
                            if (await backend.DeleteContactAsync(dup.CyterenId))
                            {
                                deletedCyterenIds.Add(dup.CyterenId);
                                report.RemoteDeleted++;
                                Log($"  Anlage: Dublette geloescht -> zusammengefuehrt in '{g.Survivor.DisplayName}'");
                            }
                        }
                        report.RemoteMerged++;
                    }
                    catch (Exception ex) { report.Errors++; report.Messages.Add($"Anlage '{g.Survivor.DisplayName}': {ex.Message}"); }
                }
                // Exceptions inside a group are caught per group, so logout is reached unless
                // login or loading threw.
                await backend.LogoutAsync();
            }

            // Outlook
            foreach (var g in GroupDuplicates(outlookContacts, c => mappedOutlook.Contains(c.OutlookEntryId)))
            {
                try
                {
                    bool dirty = ContactMerger.FillEmptyInto(g.Survivor, g.Duplicates);
                    bool ok = true;
                    if (dirty)
                    {
                        // Same rule as on the remote side: a null result from the update means the
                        // group is skipped without deleting.
                        ok = _outlookService.UpdateContact(g.Survivor.OutlookEntryId, g.Survivor) != null;
                    }
                    if (!ok)
                    {
                        report.Errors++; report.Messages.Add($"Outlook: '{g.Survivor.DisplayName}' konnte nicht ergaenzt werden - Gruppe uebersprungen.");
                        continue;
                    }
                    foreach (var dup in g.Duplicates)
                    {
                        if (_outlookService.DeleteContact(dup.OutlookEntryId))
                        {
                            deletedOutlookIds.Add(dup.OutlookEntryId);
                            report.OutlookDeleted++;
                            Log($"  Outlook: Dublette geloescht -> zusammengefuehrt in '{g.Survivor.DisplayName}'");
                        }
                    }
                    report.OutlookMerged++;
                }
                catch (Exception ex) { report.Errors++; report.Messages.Add($"Outlook '{g.Survivor.DisplayName}': {ex.Message}"); }
            }

            // Zuordnungen der geloeschten Exemplare (CyterenId ODER OutlookEntryId) verwerfen,
            // bleibende Zeilen sichern
            if (deletedCyterenIds.Count > 0 || deletedOutlookIds.Count > 0)
            {
                // A mapping is dropped when either of its ids was deleted; a pair (C1, O1) goes
                // entirely even if only O1 was removed.
                var keep = mappings.Where(m => !deletedCyterenIds.Contains(m.CyterenId)
                                            && !deletedOutlookIds.Contains(m.OutlookEntryId)).ToList();
                // The mappings are rewritten only when something was deleted, using the list read
                // before the first write.
                _profileManager.SaveMappings(profile.Id, keep);
            }

            // Group-level failures are only reported through Errors and Messages, never thrown.
            return report;
        }
    }
}

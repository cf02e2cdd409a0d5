/*
 * Runs a three-way sync of one profile's contacts between an Outlook folder and a Cyteren address
 * book, using stored mappings that keep a snapshot and a hash of each side from the last run as
 * the baseline. First each existing mapping is reconciled: deletions, changed EntryIDs, one-sided
 * changes copied across, and two-sided changes merged or settled by sync direction. Then unclaimed
 * contacts on each side are matched with ContactMatcher or created on the other side, and in the
 * two one-way directions any contacts left over on the target side are deleted. The
 * processedOutlookIds and processedCyterenIds sets carry which contacts are already claimed from
 * one pass to the next, so the passes depend on their order. newMappings collects the mappings
 * that should remain and is passed to SaveMappings at the end, while progress goes out through
 * OnProgress and counts, changes, errors and conflicts go out through the returned SyncResult.
 */
using SelveLor.Models;

namespace SelveLor.Services;

public class SyncEngine
{
    private readonly ProfileManager _profileManager = new();
    private readonly OutlookContactsService _outlookService = new();

    /// <summary>
    /// Receives every progress line, including the backend's debug messages forwarded in
    /// SyncProfileAsync; with no subscriber the messages are dropped.
    /// </summary>
    public event Action<string>? OnProgress;

    private void Log(string message) => OnProgress?.Invoke(message);

    /// <summary>
    /// Logs with an indent and also records the text in result.Changes, so the changes list holds
    /// only real writes and deletions, not informational lines written through Log.
    /// </summary>
    private void LogChange(SyncResult? result, string message)
    {
        Log("  " + message);
        result?.Changes.Add(message);
    }

    /// <summary>
    /// Resets both sides of the baseline at once, storing each snapshot with its hash. A null side
    /// gets an empty hash, and an empty hash on both sides is what the reconcile loop treats as no
    /// baseline. LastSyncHash is always cleared.
    /// </summary>
    private static void SetBaseline(SyncMapping m, UnifiedContact? outlook, UnifiedContact? cyteren)
    {
        m.LastOutlook = outlook;
        m.LastCyteren = cyteren;
        m.LastOutlookHash = outlook?.GetHash() ?? "";
        m.LastCyterenHash = cyteren?.GetHash() ?? "";
        m.LastSyncHash = "";
    }

    /// <summary>
    /// Errors are counted in the result rather than thrown. A failed login returns early, and any
    /// other unexpected exception is caught at the end, so the caller always gets a SyncResult.
    /// </summary>
    public async Task<SyncResult> SyncProfileAsync(SyncProfile profile)
    {
        // The "o" format gives a round-trip ISO 8601 string of the local time.
        var result = new SyncResult
        {
            ProfileName = profile.Name,
            Timestamp = DateTime.Now.ToString("o")
        };

        try
        {
            Log("Verbinde mit Cyteren...");
            // The using disposes the backend on every exit path, including the early return after
            // a failed login and the general catch.
            using var cyteren = ContactBackendFactory.Create(profile.Connection);
            cyteren.OnDebug += msg => Log(msg);

            var loggedIn = await cyteren.LoginAsync();
            if (!loggedIn)
            {
                // Returning here comes before any mapping is touched, so the stored mappings stay
                // exactly as they were.
                result.ErrorMessages.Add("Cyteren-Login fehlgeschlagen");
                result.Errors++;
                return result;
            }

            Log("Lade Outlook-Kontakte...");
            var outlookContacts = _outlookService.GetContacts(profile.OutlookFolderPath);
            Log($"{outlookContacts.Count} Outlook-Kontakte geladen");

            Log("Lade Cyteren-Kontakte...");
            var cyterenContacts = await cyteren.GetContactsAsync(profile.AddressBook);
            Log($"{cyterenContacts.Count} Cyteren-Kontakte geladen");

            // 3-Wege-Mapping laden
            var existingMappings = _profileManager.GetMappings(profile.Id);
            var mappingsByOutlookId = new Dictionary<string, SyncMapping>();
            var mappingsByCyterenId = new Dictionary<string, SyncMapping>();
            foreach (var m in existingMappings)
            {
                if (!string.IsNullOrEmpty(m.OutlookEntryId))
                    mappingsByOutlookId[m.OutlookEntryId] = m;
                if (!string.IsNullOrEmpty(m.CyterenId))
                    mappingsByCyterenId[m.CyterenId] = m;
            }

            // These sets hold the IDs already claimed by a mapping or linked during this run. The
            // new-contact passes and the delete passes skip any ID listed here, and removing an ID
            // deliberately hands that contact to a later pass.
            var processedCyterenIds = new HashSet<string>();
            var processedOutlookIds = new HashSet<string>();
            // Only mappings added to this list are saved at the end; a mapping that is skipped
            // here, such as an orphan or one whose contact was deleted, is dropped.
            var newMappings = new List<SyncMapping>();

            // === Bestehende Verknuepfungen abgleichen ===
            Log("Gleiche bestehende Zuordnungen ab...");
            foreach (var mapping in existingMappings.ToList())
            {
                // Contacts are paired with the mapping by exact ID equality; if no contact carries
                // the mapping's ID, that side counts as gone.
                var oc = outlookContacts.FirstOrDefault(c => c.OutlookEntryId == mapping.OutlookEntryId);
                var sc = cyterenContacts.FirstOrDefault(c => c.CyterenId == mapping.CyterenId);

                // Claiming both IDs before branching keeps these contacts out of the new-contact
                // passes. The branches below remove an ID again only when the contact should be
                // recreated.
                if (oc != null) processedOutlookIds.Add(oc.OutlookEntryId);
                if (sc != null) processedCyterenIds.Add(sc.CyterenId);

                // Not adding the mapping to newMappings is what removes it.
                if (oc == null && sc == null)
                {
                    Log("  Mapping verwaist (beide geloescht), entferne");
                    continue;
                }

                // In every outcome of this branch, except a successful rematch, the old mapping is
                // not carried over.
                if (oc == null && sc != null)
                {
                    // Outlook-Kontakt weg: erst per Namens-Match eine moeglicherweise
                    // NEUE EntryID suchen (Kontakt verschoben / Kodierung geaendert) ->
                    // sonst wuerde unten faelschlich angelegt und beim naechsten
                    // Zyklus wieder geloescht.
                    var candidates = outlookContacts.Where(c => !processedOutlookIds.Contains(c.OutlookEntryId)).ToList();
                    // Candidates are Outlook contacts not yet claimed by an earlier mapping in
                    // this loop, so the rematch cannot take a contact another mapping already
                    // holds.
                    var rematch = ContactMatcher.FindMatch(sc, candidates);
                    if (rematch != null)
                    {
                        Log("  EntryID geaendert, verknuepfe neu: " + sc.DisplayName);
                        mapping.OutlookEntryId = rematch.OutlookEntryId;
                        processedOutlookIds.Add(rematch.OutlookEntryId);
                        // The mapping keeps its old baseline and is not compared in this run; any
                        // difference on the rematched contact shows up as a change on the next
                        // run.
                        newMappings.Add(mapping);
                    }
                    else if (profile.SyncDirection == SyncDirection.OutlookToCyteren)
                    {
                        // In OutlookToCyteren an Outlook deletion is mirrored to Cyteren. The
                        // mapping is dropped whether or not the delete succeeds.
                        if (await cyteren.DeleteContactAsync(mapping.CyterenId))
                        {
                            result.Updated++;
                            LogChange(result, "Geloescht (OL->SF): " + sc.DisplayName);
                        }
                    }
                    else if (profile.SyncDirection == SyncDirection.Bidirectional)
                    {
                        // Geloescht oder nur verschoben? (kein Match unter allen Outlook-Ordnern)
                        if (!string.IsNullOrEmpty(mapping.LastCyterenHash)
                            && sc.GetHash() == mapping.LastCyterenHash)
                        {
                            // In Cyteren unveraendert + in Outlook weg = bewusste Loeschung
                            if (await cyteren.DeleteContactAsync(mapping.CyterenId))
                            {
                                // Reached only when a baseline hash exists and matches the current
                                // Cyteren hash. With an empty LastCyterenHash the else branch
                                // runs, so the contact is recreated rather than deleted.
                                result.Updated++;
                                LogChange(result, "Geloescht (OL->SF): " + sc.DisplayName);
                            }
                        }
                        else
                        {
                            // In Cyteren geaendert -> als neu anlegen (unten)
                            Log("  In Outlook geloescht, in Cyteren geaendert -> neu anlegen: " + sc.DisplayName);
                            // Releasing the Cyteren ID lets the new-Cyteren pass below recreate
                            // it in Outlook, and a fresh mapping is created there.
                            processedCyterenIds.Remove(sc.CyterenId);
                        }
                    }
                    else
                    {
                        // This final else covers CyterenToOutlook.
                        Log("  Outlook-Kontakt geloescht, wird neu angelegt: " + sc.DisplayName);
                        // In CyterenToOutlook the contact is always recreated in Outlook instead
                        // of deleted.
                        processedCyterenIds.Remove(sc.CyterenId);
                    }
                    continue;
                }

                // Mirror image of the branch above, with Outlook and Cyteren swapped.
                if (oc != null && sc == null)
                {
                    // Cyteren-Kontakt nicht im abgefragten Adressbuch gefunden.
                    // Erst pruefen ob er woanders existiert - sonst UI-Zombies duplizieren.
                    var existsElsewhere = !string.IsNullOrEmpty(mapping.CyterenId)
                        && await cyteren.GetContactAsync(mapping.CyterenId, profile.AddressBook) != null;

                    // With an empty CyterenId the lookup is skipped and existsElsewhere is false.
                    // When the direct lookup finds the contact, the mapping is kept unchanged and
                    // no deletion happens.
                    if (existsElsewhere)
                    {
                        Log("  Cyteren-Kontakt in anderem Adressbuch, behalte Mapping: " + oc.DisplayName);
                        newMappings.Add(mapping);
                    }
                    else if (profile.SyncDirection == SyncDirection.CyterenToOutlook)
                    {
                        // In CyterenToOutlook a Cyteren deletion is mirrored to Outlook, and the
                        // mapping is dropped in either case.
                        if (_outlookService.DeleteContact(oc.OutlookEntryId))
                        {
                            result.Updated++;
                            LogChange(result, "Geloescht (SF->OL): " + oc.DisplayName);
                        }
                    }
                    else if (profile.SyncDirection == SyncDirection.Bidirectional)
                    {
                        // An Outlook contact unchanged since the baseline is treated as
                        // deliberately deleted in Cyteren; an Outlook-side change, or a missing
                        // baseline, leads to recreation instead.
                        if (!string.IsNullOrEmpty(mapping.LastOutlookHash)
                            && oc.GetHash() == mapping.LastOutlookHash)
                        {
                            if (_outlookService.DeleteContact(oc.OutlookEntryId))
                            {
                                result.Updated++;
                                LogChange(result, "Geloescht (SF->OL): " + oc.DisplayName);
                            }
                        }
                        else
                        {
                            Log("  In Cyteren geloescht, in Outlook geaendert -> neu anlegen: " + oc.DisplayName);
                            // Releasing the Outlook ID makes the new-Outlook pass create a fresh
                            // Cyteren contact and a new mapping.
                            processedOutlookIds.Remove(oc.OutlookEntryId);
                        }
                    }
                    else
                    {
                        // This final else covers OutlookToCyteren: the released Outlook ID makes
                        // the new-Outlook pass create the contact again in Cyteren and write a new
                        // mapping.
                        Log("  Cyteren-Kontakt geloescht, wird neu angelegt: " + oc.DisplayName);
                        processedOutlookIds.Remove(oc.OutlookEntryId);
                    }
                    continue;
                }

                // Beide vorhanden -> Aenderungen erkennen
                if (oc != null && sc != null)
                {
                    // Each side's current hash is compared only against its own stored hash, never
                    // against the other side's, so differences in how the two sides store fields
                    // do not count as changes.
                    var outlookHash = oc.GetHash();
                    var cyterenHash = sc.GetHash();

                    // Ohne Baseline (z.B. nach einem Crash) koennen wir nicht erkennen,
                    // welche Seite sich geaendert hat -> zuerst nur Baseline setzen.
                    if (string.IsNullOrEmpty(mapping.LastOutlookHash) && string.IsNullOrEmpty(mapping.LastCyterenHash))
                    {
                        // No data is written in this case, even if the two sides differ; from the
                        // next run on, changes are measured against these snapshots.
                        SetBaseline(mapping, oc, sc);
                        newMappings.Add(mapping);
                        continue;
                    }

                    // If only one stored hash is empty, that side always counts as changed,
                    // because its current hash is compared against an empty string.
                    bool outlookChanged = outlookHash != mapping.LastOutlookHash;
                    bool cyterenChanged = cyterenHash != mapping.LastCyterenHash;

                    if (!outlookChanged && !cyterenChanged)
                    {
                        // Nichts geaendert, aber Baseline sicherstellen
                        if (mapping.LastOutlook == null || mapping.LastCyteren == null)
                            SetBaseline(mapping, oc, sc);
                        newMappings.Add(mapping);
                        continue;
                    }

                    // Outlook geaendert, Cyteren NICHT -> Outlook gewinnt (auch im Ersetzen-Modus)
                    if (outlookChanged && !cyterenChanged)
                    {
                        // In CyterenToOutlook an Outlook-only change is ignored and the old
                        // baseline kept, so it is still detected as changed on the next run.
                        if (profile.SyncDirection == SyncDirection.OutlookToCyteren
                            || profile.SyncDirection == SyncDirection.Bidirectional)
                        {
                            // If the update returns null, the old baseline stays, so the Outlook
                            // change is detected and retried on the next run; the mapping itself
                            // is still kept at the end of the branch.
                            var updated = await cyteren.UpdateContactAsync(mapping.CyterenId, oc, profile.AddressBook);
                            if (updated != null)
                            {
                                // The baseline takes the server's returned version, not the sent
                                // one, so fields the server normalises do not show up as a
                                // Cyteren change next time.
                                SetBaseline(mapping, oc, updated);
                                result.Updated++;
                                LogChange(result, "Aktualisiert (OL->SF): " + oc.DisplayName);
                            }
                        }
                    }
                    // Cyteren geaendert, Outlook NICHT -> Cyteren gewinnt (auch im Ersetzen-Modus)
                    else if (cyterenChanged && !outlookChanged)
                    {
                        if (profile.SyncDirection == SyncDirection.CyterenToOutlook
                            || profile.SyncDirection == SyncDirection.Bidirectional)
                        {
                            // In OutlookToCyteren a Cyteren-only change is skipped and the old
                            // baseline kept. Here the baseline takes the Outlook object returned
                            // by UpdateContact, not sc.
                            var updated = _outlookService.UpdateContact(mapping.OutlookEntryId, sc);
                            if (updated != null)
                            {
                                SetBaseline(mapping, updated, sc);
                                result.Updated++;
                                LogChange(result, "Aktualisiert (SF->OL): " + sc.DisplayName);
                            }
                        }
                    }
                    // Beide Seiten geaendert
                    else if (outlookChanged && cyterenChanged)
                    {
                        // Without both snapshots no per-field merge is possible, and Bidirectional
                        // falls through to the Outlook-wins branch below.
                        if (profile.SyncDirection == SyncDirection.Bidirectional
                            && mapping.LastOutlook != null && mapping.LastCyteren != null)
                        {
                            // Echtes Zusammenfuehren: jedes Feld uebernimmt die Seite, die es
                            // veraendert hat; nur bei widerspruechlichen Aenderungen gewinnt Outlook.
                            var (merged, conflicts) = ContactMerger.Merge(
                                mapping.LastOutlook, mapping.LastCyteren, oc, sc, outlookWins: true);

                            // Both sides are written with the same merged contact, and a side that
                            // fails to update keeps its old baseline, so it is seen as changed
                            // again on the next run.
                            var updatedCyteren = await cyteren.UpdateContactAsync(mapping.CyterenId, merged, profile.AddressBook);
                            var updatedOutlook = _outlookService.UpdateContact(mapping.OutlookEntryId, merged);

                            // If both writes return null, nothing is counted, the baseline stays,
                            // and the field conflicts are not recorded for this run.
                            if (updatedCyteren != null || updatedOutlook != null)
                            {
                                if (updatedOutlook != null) { mapping.LastOutlook = updatedOutlook; mapping.LastOutlookHash = updatedOutlook.GetHash(); }
                                if (updatedCyteren != null) { mapping.LastCyteren = updatedCyteren; mapping.LastCyterenHash = updatedCyteren.GetHash(); }
                                // Cleared here as in SetBaseline, because this branch updates the
                                // snapshots field by field instead of calling it.
                                mapping.LastSyncHash = "";
                                result.Updated++;
                                foreach (var c in conflicts) result.Conflicts.Add(c);
                                LogChange(result, conflicts.Count > 0
                                    ? $"Beidseitig geaendert, zusammengefuehrt ({conflicts.Count} Feld-Konflikt(e), Outlook gewinnt): {oc.DisplayName}"
                                    : "Beidseitig geaendert, zusammengefuehrt: " + oc.DisplayName);
                            }
                        }
                        else if (profile.SyncDirection != SyncDirection.CyterenToOutlook)
                        {
                            // Outlook gewinnt (OL->SF oder Ersetzen / Baseline fehlt)
                            var updated = await cyteren.UpdateContactAsync(mapping.CyterenId, oc, profile.AddressBook);
                            if (updated != null)
                            {
                                // As in the one-sided case, the Cyteren baseline is the server's
                                // reply.
                                SetBaseline(mapping, oc, updated);
                                result.Updated++;
                                LogChange(result, "Konflikt (OL gewinnt): " + oc.DisplayName);
                            }
                        }
                        else
                        {
                            // CyterenToOutlook: Cyteren gewinnt
                            var updated = _outlookService.UpdateContact(mapping.OutlookEntryId, sc);
                            if (updated != null)
                            {
                                SetBaseline(mapping, updated, sc);
                                result.Updated++;
                                LogChange(result, "Konflikt (SF gewinnt): " + sc.DisplayName);
                            }
                        }
                    }

                    // The mapping is kept whatever the outcome above; a failed update only leaves
                    // the old baseline in place.
                    newMappings.Add(mapping);
                }
                else
                {
                    newMappings.Add(mapping);
                }
            }

            // === Neue Outlook-Kontakte nach Cyteren ===
            if (profile.SyncDirection == SyncDirection.OutlookToCyteren ||
                profile.SyncDirection == SyncDirection.Bidirectional)
            {
                // Outlook contacts with an empty EntryID are never synced or mapped in this pass.
                var newOutlookContacts = outlookContacts
                    .Where(c => !string.IsNullOrEmpty(c.OutlookEntryId) && !processedOutlookIds.Contains(c.OutlookEntryId))
                    .ToList();

                if (newOutlookContacts.Count > 0)
                    Log($"Neue Outlook-Kontakte: {newOutlookContacts.Count}");

                // Cyteren contacts not claimed by any mapping; a matched one is removed from this
                // list so two Outlook contacts cannot link to it.
                var unmappedCyteren = cyterenContacts
                    .Where(c => !string.IsNullOrEmpty(c.CyterenId) && !processedCyterenIds.Contains(c.CyterenId))
                    .ToList();

                foreach (var outlookContact in newOutlookContacts)
                {
                    try
                    {
                        // Matching against existing unlinked Cyteren contacts comes before
                        // creation, so a contact that already exists on the server gets linked
                        // instead of duplicated; the Outlook data then overwrites the matched
                        // Cyteren contact.
                        var match = ContactMatcher.FindMatch(outlookContact, unmappedCyteren);
                        if (match != null)
                        {
                            var updated = await cyteren.UpdateContactAsync(match.CyterenId, outlookContact, profile.AddressBook);
                            // If the update returns null, neither ID is marked as processed, so in
                            // Bidirectional the Cyteren pass below can still pick up both
                            // contacts.
                            if (updated != null)
                            {
                                // The Outlook baseline uses the local object as read, while
                                // Cyteren uses the server's reply.
                                newMappings.Add(new SyncMapping
                                {
                                    ProfileId = profile.Id,
                                    OutlookEntryId = outlookContact.OutlookEntryId,
                                    CyterenId = match.CyterenId,
                                    LastOutlook = outlookContact,
                                    LastCyteren = updated,
                                    LastOutlookHash = outlookContact.GetHash(),
                                    LastCyterenHash = updated.GetHash()
                                });
                                processedCyterenIds.Add(match.CyterenId);
                                processedOutlookIds.Add(outlookContact.OutlookEntryId);
                                // Removing the match from unmappedCyteren keeps it from being
                                // linked to a second Outlook contact in this loop.
                                unmappedCyteren.Remove(match);
                                result.Updated++;
                                LogChange(result, "Verknuepft (OL->SF): " + outlookContact.DisplayName);
                            }
                        }
                        else
                        {
                            Log($"  Erstelle in Cyteren: {outlookContact.DisplayName}");
                            var created = await cyteren.CreateContactAsync(outlookContact, profile.AddressBook);
                            // A created contact without a CyterenId is counted as an error and
                            // gets no mapping, so it is offered for creation again next run.
                            if (created != null && !string.IsNullOrEmpty(created.CyterenId))
                            {
                                newMappings.Add(new SyncMapping
                                {
                                    ProfileId = profile.Id,
                                    OutlookEntryId = outlookContact.OutlookEntryId,
                                    CyterenId = created.CyterenId,
                                    LastOutlook = outlookContact,
                                    LastCyteren = created,
                                    LastOutlookHash = outlookContact.GetHash(),
                                    LastCyterenHash = created.GetHash()
                                });
                                processedOutlookIds.Add(outlookContact.OutlookEntryId);
                                result.Created++;
                                LogChange(result, "Erstellt (OL->SF): " + outlookContact.DisplayName);
                            }
                            else
                            {
                                // This case is counted in Errors, but no text is added to
                                // ErrorMessages.
                                Log("  FEHLER: Kontakt konnte nicht erstellt werden: " + outlookContact.DisplayName);
                                result.Errors++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching per contact lets one failing contact be counted while the loop
                        // goes on with the rest.
                        result.Errors++;
                        result.ErrorMessages.Add($"OL->SF {outlookContact.DisplayName}: {ex.Message}");
                    }
                }
            }

            // === Neue Cyteren-Kontakte nach Outlook ===
            if (profile.SyncDirection == SyncDirection.CyterenToOutlook ||
                profile.SyncDirection == SyncDirection.Bidirectional)
            {
                // Runs after the Outlook pass, so Cyteren contacts just linked or created there
                // are already in processedCyterenIds and are not copied back.
                var newCyterenContacts = cyterenContacts
                    .Where(c => !string.IsNullOrEmpty(c.CyterenId) && !processedCyterenIds.Contains(c.CyterenId))
                    .ToList();

                if (newCyterenContacts.Count > 0)
                    Log($"Neue Cyteren-Kontakte: {newCyterenContacts.Count}");

                // Outlook contacts linked or created in the Outlook pass are already in
                // processedOutlookIds and are excluded here, so they cannot be matched again.
                var availableOutlook = outlookContacts
                    .Where(c => !string.IsNullOrEmpty(c.OutlookEntryId) && !processedOutlookIds.Contains(c.OutlookEntryId))
                    .ToList();

                foreach (var cyterenContact in newCyterenContacts)
                {
                    try
                    {
                        // The matched Outlook contact is overwritten with the Cyteren data. The
                        // Cyteren baseline is the object as read, and the Outlook baseline is
                        // UpdateContact's result.
                        var match = ContactMatcher.FindMatch(cyterenContact, availableOutlook);
                        if (match != null)
                        {
                            var updated = _outlookService.UpdateContact(match.OutlookEntryId, cyterenContact);
                            if (updated != null)
                            {
                                newMappings.Add(new SyncMapping
                                {
                                    ProfileId = profile.Id,
                                    OutlookEntryId = match.OutlookEntryId,
                                    CyterenId = cyterenContact.CyterenId,
                                    LastCyteren = cyterenContact,
                                    LastOutlook = updated,
                                    LastCyterenHash = cyterenContact.GetHash(),
                                    LastOutlookHash = updated.GetHash()
                                });
                                processedOutlookIds.Add(match.OutlookEntryId);
                                // Removed from the pool so that no second Cyteren contact links to
                                // the same Outlook contact.
                                availableOutlook.Remove(match);
                                result.Updated++;
                                LogChange(result, "Verknuepft (SF->OL): " + cyterenContact.DisplayName);
                            }
                        }
                        else
                        {
                            // New contacts are placed in the profile's Outlook folder. A null
                            // result or an empty EntryID adds no mapping and no error count, so
                            // the contact is treated as new again on the next run.
                            var created = _outlookService.CreateContact(cyterenContact, profile.OutlookFolderPath);
                            if (created != null && !string.IsNullOrEmpty(created.OutlookEntryId))
                            {
                                newMappings.Add(new SyncMapping
                                {
                                    ProfileId = profile.Id,
                                    OutlookEntryId = created.OutlookEntryId,
                                    CyterenId = cyterenContact.CyterenId,
                                    LastCyteren = cyterenContact,
                                    LastOutlook = created,
                                    LastCyterenHash = cyterenContact.GetHash(),
                                    LastOutlookHash = created.GetHash()
                                });
                                result.Created++;
                                LogChange(result, "Erstellt (SF->OL): " + cyterenContact.DisplayName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Same per-contact isolation as in the Outlook pass.
                        result.Errors++;
                        result.ErrorMessages.Add($"SF->OL {cyterenContact.DisplayName}: {ex.Message}");
                    }
                }
            }

            // === Ersetzen-Modus: nicht mehr vorhandene Kontakte von der Ziel-Seite entfernen ===
            if (profile.SyncDirection == SyncDirection.OutlookToCyteren)
            {
                // With an empty Outlook list, every Cyteren contact would be unclaimed and would
                // be deleted by the pass below.
                if (outlookContacts.Count == 0)
                {
                    Log("Ersetzen-Modus uebersprungen: Outlook-Ordner ist leer (Schutz vor versehentlichem Leeren).");
                }
                else
                {
                    // Cyteren-Kontakte, deren Outlook-Pendant nicht mehr existiert -> loeschen
                    var orphansInCyteren = cyterenContacts
                        .Where(c => !string.IsNullOrEmpty(c.CyterenId) && !processedCyterenIds.Contains(c.CyterenId))
                        .ToList();

                    if (orphansInCyteren.Count > 0)
                        Log($"Ersetzen-Modus: entferne {orphansInCyteren.Count} Kontakt(e) aus Cyteren, die nicht in Outlook existieren");

                    foreach (var sc in orphansInCyteren)
                    {
                        try
                        {
                            // Only a delete that returns true is counted; a false result is
                            // neither counted nor logged.
                            if (await cyteren.DeleteContactAsync(sc.CyterenId))
                            {
                                result.Updated++;
                                LogChange(result, "Geloescht (nur in Cyteren): " + sc.DisplayName);
                            }
                        }
                        catch (Exception ex)
                        {
                            result.Errors++;
                            result.ErrorMessages.Add($"Loeschen SF {sc.DisplayName}: {ex.Message}");
                        }
                    }
                }
            }
            else if (profile.SyncDirection == SyncDirection.CyterenToOutlook)
            {
                // Same guard for the opposite direction: an empty Cyteren list would make every
                // Outlook contact an orphan.
                if (cyterenContacts.Count == 0)
                {
                    Log("Ersetzen-Modus uebersprungen: Cyteren-Adressbuch ist leer (Schutz vor versehentlichem Leeren).");
                }
                else
                {
                    // Outlook-Kontakte, deren Cyteren-Pendant nicht mehr existiert -> loeschen
                    var orphansInOutlook = outlookContacts
                        .Where(c => !string.IsNullOrEmpty(c.OutlookEntryId) && !processedOutlookIds.Contains(c.OutlookEntryId))
                        .ToList();

                    if (orphansInOutlook.Count > 0)
                        Log($"Ersetzen-Modus: entferne {orphansInOutlook.Count} Kontakt(e) aus Outlook, die nicht in Cyteren existieren");

                    foreach (var oc in orphansInOutlook)
                    {
                        try
                        {
                            if (_outlookService.DeleteContact(oc.OutlookEntryId))
                            {
                                result.Updated++;
                                LogChange(result, "Geloescht (nur in Outlook): " + oc.DisplayName);
                            }
                        }
                        catch (Exception ex)
                        {
                            result.Errors++;
                            result.ErrorMessages.Add($"Loeschen OL {oc.DisplayName}: {ex.Message}");
                        }
                    }
                }
            }

            // This is reached only if no exception escaped. Otherwise the baselines collected in
            // this run are not saved, although writes already made to either side remain, and the
            // next run compares against the previously stored baselines.
            _profileManager.SaveMappings(profile.Id, newMappings);
            _profileManager.UpdateLastSync(profile.Id);
            // Logout runs only on the success path; on the early return and in the catch, the
            // backend is only disposed.
            await cyteren.LogoutAsync();

            Log($"Fertig: {result.Created} erstellt, {result.Updated} aktualisiert, {result.Errors} Fehler");
        }
        catch (Exception ex)
        {
            // Created and Updated keep whatever was counted before the failure, so a partial run
            // still reports its progress.
            result.Errors++;
            result.ErrorMessages.Add($"Allgemeiner Fehler: {ex.Message}");
        }

        return result;
    }
}

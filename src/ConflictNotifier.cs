using Newtonsoft.Json;
using SelveLor.Models;

namespace SelveLor.Services;

/// <summary>
/// Client-uebergreifende Konflikt-Benachrichtigung. Konflikte werden als eine Datei pro
/// Konflikt in ein Unterverzeichnis "conflicts" im gemeinsamen Verzeichnis geschrieben;
/// jeder Arbeitsplatz liest fremde Konflikte zu seinen eigenen Kontakten.
/// Gesehene Hinweise werden je Benutzer gemerkt; Hinweise aelter als sieben Tage werden geloescht.
/// Steht der Wert der Gewinnerseite beim eigenen Kontakt bereits, gilt der Hinweis als erledigt.
/// </summary>
public class ConflictNotifier
{
    /// <summary>
    /// A notice older than this is deleted by whichever workstation reads it first.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromDays(7);
    private readonly string _seenFile;

    public ConflictNotifier()
    {
        // Gesehen-Stand ist je Arbeitsplatz/Benutzer - NICHT im gemeinsamen Verzeichnis.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SelveLor");
        // A failure here is ignored; later writes of the seen file then fail silently.
        try { Directory.CreateDirectory(dir); } catch { }
        _seenFile = Path.Combine(dir, "seen-conflicts.json");
    }

    private static string ConflictsDir(string sharedDir) => Path.Combine(sharedDir, "conflicts");

    /// <summary>Schreibt Konflikte in den gemeinsamen Konflikt-Ordner.</summary>
    public void Write(string sharedDir, IEnumerable<FieldConflict> conflicts)
    {
        // No shared directory means nothing is written at all.
        if (string.IsNullOrWhiteSpace(sharedDir)) return;
        var list = conflicts?.ToList();
        if (list == null || list.Count == 0) return;

        try
        {
            var dir = ConflictsDir(sharedDir);
            Directory.CreateDirectory(dir);
            var host = Environment.MachineName;
            var user = Environment.UserName;
            // One round-trip ("o") UTC timestamp is used for every notice in a batch.
            var stamp = DateTime.UtcNow.ToString("o");

            foreach (var c in list)
            {
                // A fresh GUID serves as both Id and file name, so concurrent writers never
                // overwrite each other's files.
                var n = new ConflictNotice
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ByHost = host,
                    ByUser = user,
                    TimestampUtc = stamp,
                    CyterenId = c.CyterenId,
                    ContactName = c.ContactName,
                    Field = c.Field,
                    FieldKey = c.FieldKey,
                    OutlookValue = c.OutlookValue,
                    CyterenValue = c.CyterenValue,
                    Winner = c.Winner
                };
                // A failed write loses only that one notice, not the rest of the batch.
                try
                {
                    File.WriteAllText(Path.Combine(dir, n.Id + ".json"),
                        JsonConvert.SerializeObject(n, Formatting.Indented));
                }
                catch { /* einzelnen Hinweis ueberspringen */ }
            }
        }
        catch { /* nicht kritisch */ }
    }

    /// <summary>
    /// Liefert fremde, noch nicht gesehene und nicht abgelaufene Konflikt-Hinweise zu eigenen Kontakten.
    /// Bereits uebernommene Konflikte werden nur als gesehen gemerkt.
    /// </summary>
    /// <param name="myContacts">Aktuelle Kontakte dieses Arbeitsplatzes; nur Hinweise zu diesen Kontakten werden geliefert.</param>
    public List<ConflictNotice> GetPending(string sharedDir, IDictionary<string, UnifiedContact>? myContacts)
    {
        var pending = new List<ConflictNotice>();
        if (string.IsNullOrWhiteSpace(sharedDir)) return pending;

        string dir = ConflictsDir(sharedDir);
        List<string> files;
        try
        {
            if (!Directory.Exists(dir)) return pending;
            files = Directory.GetFiles(dir, "*.json").ToList();
        }
        catch { return pending; }

        var seen = LoadSeen();
        var host = Environment.MachineName;
        var alive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var f in files)
        {
            ConflictNotice? n = null;
            // Unreadable or partially written files are skipped but left in place, so a later call
            // can read them.
            try { n = JsonConvert.DeserializeObject<ConflictNotice>(File.ReadAllText(f)); } catch { }
            if (n == null || string.IsNullOrEmpty(n.Id)) continue;

            // Abgelaufene Hinweise aufraeumen
            if (DateTime.TryParse(n.TimestampUtc, out var ts)
                && DateTime.UtcNow - ts.ToUniversalTime() > Ttl)
            {
                // Only notices with a parseable timestamp can expire; others are kept
                // indefinitely.
                try { File.Delete(f); } catch { }
                continue;
            }
            // Every unexpired Id counts as alive, including seen and own ones, so the pruning
            // below keeps their seen marks.
            alive.Add(n.Id);

            if (seen.Contains(n.Id)) continue;

            // Eigene Konflikte dieses Arbeitsplatzes nie anzeigen, aber als gesehen merken.
            if (string.Equals(n.ByHost, host, StringComparison.OrdinalIgnoreCase))
            {
                // Matched by machine name, so other users on the same host never see these notices
                // either.
                seen.Add(n.Id);
                continue;
            }

            // Nur Hinweise zu Kontakten dieses Arbeitsplatzes.
            if (string.IsNullOrEmpty(n.CyterenId)
                || myContacts == null
                || !myContacts.TryGetValue(n.CyterenId, out var cur))
                continue;

            // Steht der Wert der Gewinnerseite hier bereits, ist der Konflikt erledigt.
            if (cur != null && !string.IsNullOrEmpty(n.FieldKey))
            {
                // Picks the winner side's value: OutlookValue when Winner is "Outlook", otherwise
                // CyterenValue, including when Winner is empty.
                var winningVal = string.Equals(n.Winner, "Outlook", StringComparison.OrdinalIgnoreCase)
                    ? n.OutlookValue : n.CyterenValue;
                var liveVal = ContactMerger.GetValue(cur, n.FieldKey);
                // If the contact already holds that value, the notice is marked seen without being
                // shown.
                if (ContactMerger.ValuesEqual(n.FieldKey, liveVal, winningVal))
                {
                    seen.Add(n.Id);
                    continue;
                }
            }

            // Marked seen as soon as it is returned, so each notice reaches a user at most once.
            pending.Add(n);
            seen.Add(n.Id);
        }

        // Gesehen-Stand aufraeumen: nur noch existierende Konflikte vormerken
        seen.IntersectWith(alive);
        // IntersectWith drops Ids whose files are gone, keeping the seen file bounded; it is
        // rewritten on every call.
        SaveSeen(seen);
        return pending;
    }

    private HashSet<string> LoadSeen()
    {
        try
        {
            // A missing or corrupt file yields an empty set, so every current notice is evaluated
            // again.
            if (File.Exists(_seenFile))
                return new HashSet<string>(
                    JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(_seenFile)) ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private void SaveSeen(HashSet<string> seen)
    {
        try { File.WriteAllText(_seenFile, JsonConvert.SerializeObject(seen.ToList())); }
        catch { }
    }
}

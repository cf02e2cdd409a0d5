using SelveLor.Models;

namespace SelveLor.Services;

/// <summary>
/// Einheitlicher Sync-Einstieg fuer die GUI. Verhindert:
/// <list type="bullet">
///   <item>parallele Starts (Auto-Sync zeitgleich zu manuellem Sync -> "SQLite busy")</item>
///   <item>Doppelanlage, wenn zwei Arbeitsplaetze denselben Kontakt gleichzeitig
///         neu anlegen (Cross-Client-Lock).</item>
/// </list>
/// </summary>
public class SyncCoordinator
{
    /// <summary>
    /// Process-wide guard shared by every SyncCoordinator instance because it is static; switched
    /// from 0 to 1 only by CompareExchange and reset in the finally blocks, so one sync or
    /// exclusive action runs per process at a time.
    /// </summary>
    private static int _running; // 0 = frei, 1 = belegt

    public class SyncOutcome
    {
        public bool Skipped;          // bereits Lauf aktiv oder Lock belegt
        public string SkipReason = "";
        public SyncResult? Result;    // bei einem ausgefuehrten Sync
        public Exception? Error;      // falls der Lauf gecrasht ist

        /// <summary>Aenderungen, die andere Arbeitsplaetze reingelegt haben (Lock-Info).</summary>
        public List<ConflictNotice> RemoteNotices = new();
    }

    private readonly ProfileManager _profileManager = new();
    private readonly ConflictNotifier _notifier = new();

    /// <summary>
    /// Fuehrt einen Sync eines einzelnen Profils aus: zuerst Cross-Client-Lock holen
    /// (kurz warten, falls ein anderer Arbeitsplatz gerade synct), dann den Sync.
    /// </summary>
    public async Task<SyncOutcome> RunAsync(
        SyncProfile profile,
        Func<Task<SyncResult>> runEngine,
        Action<string>? status)
    {
        var outcome = new SyncOutcome();

        // Atomic test-and-set: only the caller that sees 0 gets the slot; a second caller returns
        // Skipped at once instead of waiting, so a timer run overlapping a manual run never
        // queues.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            outcome.Skipped = true;
            outcome.SkipReason = "Sync laeuft bereits, bitte warten...";
            return outcome;
        }

        // Declared before the try so the finally can release it; it stays null if acquisition
        // threw or timed out, and the null-conditional Dispose covers both.
        SyncLock? crossLock = null;
        try
        {
            // Log pruning and settings loading happen inside the try, so the finally frees the
            // slot even if they throw.
            var settings = UserSettings.Load();
            Logger.PruneOlderThan(settings.LogRetentionDays);
            var sharedDir = settings.SharedDirectory;
            crossLock = await AcquireCrossClientLock(sharedDir, status);
            if (crossLock == null)
            {
                outcome.Skipped = true;
                outcome.SkipReason = "Anderer Arbeitsplatz synchronisiert gerade - uebersprungen.";
                Logger.Log($"Sync '{profile.Name}' uebersprungen: anderer Arbeitsplatz synct gerade.");
                return outcome;
            }

            // Anzeige der beim vorigen Sync erkannten Feld-Konflikte (Lock).
            // Filter: nur Notices, deren Kontakt in MEINEN Mappings vorkommt -
            // jeder Arbeitsplatz sieht nur die Konflikte, an denen er selbst beteiligt war.
            try
            {
                // Only notices for contacts this workstation has mapped are returned; a failure
                // here is swallowed so a broken shared file never stops the sync itself.
                outcome.RemoteNotices = _notifier.GetPending(sharedDir, MyContactsByCyterenId());
                foreach (var n in outcome.RemoteNotices)
                    Logger.Log($"  KONFLIKT (anderer Arbeitsplatz): {n}");
            }
            catch { /* nicht kritisch - Sync laeuft trotzdem */ }

            Logger.Log($"Sync gestartet: '{profile.Name}' (Richtung: {profile.SyncDirection})");
            status?.Invoke($"Synchronisiere '{profile.Name}'...");

            SyncResult result;
            // Engine exceptions are caught here so the outcome carries them as Error; the finally
            // still releases both locks on this early return.
            try { result = await runEngine(); }
            catch (Exception ex)
            {
                outcome.Error = ex;
                Logger.Log($"Sync FEHLER '{profile.Name}': {ex.Message}");
                return outcome;
            }

            outcome.Result = result;
            // Example: 3 created, 5 updated, 0 errors, 2 conflicts gives "Name: 3 erstellt, 5
            // aktualisiert, 2 Konflikt(e)"; zero counts for errors and conflicts are left out.
            var summary = $"{profile.Name}: {result.Created} erstellt, {result.Updated} aktualisiert"
                          + (result.Errors > 0 ? $", {result.Errors} Fehler" : "")
                          + (result.Conflicts.Count > 0 ? $", {result.Conflicts.Count} Konflikt(e)" : "");
            Logger.Log("Sync fertig: " + summary);
            foreach (var c in result.Changes) Logger.Log("  " + c);
            foreach (var m in result.ErrorMessages) Logger.Log("  Fehler: " + m);
            foreach (var c in result.Conflicts) Logger.Log($"  KONFLIKT: {c}");

            // Konflikte anderen Arbeitsplaetzen anzeigen (nur wenn es welche gab)
            if (result.Conflicts.Count > 0)
                _notifier.Write(sharedDir, result.Conflicts);

            return outcome;
        }
        finally
        {
            // Release order: the cross-client lock first, then the process slot, so another local
            // run cannot start while this workstation still holds the shared lock.
            crossLock?.Dispose();
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>
    /// Fuehrt eine einzelne Aktion (z.B. "Jetzt anzeigen") unter dem globalen Lock aus,
    /// damit sie nicht mit einem laufenden Sync kollidiert.
    /// </summary>
    public async Task<bool> RunExclusiveAsync(Func<Task> action, Action<string>? status)
    {
        // Same process slot as RunAsync, so an exclusive action and a sync exclude each other; it
        // returns false rather than waiting.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            status?.Invoke("Es laeuft bereits ein Sync / eine Aktion - bitte warten.");
            return false;
        }
        SyncLock? crossLock = null;
        try
        {
            var sharedDir = UserSettings.Load().SharedDirectory;
            crossLock = await AcquireCrossClientLock(sharedDir, status);
            if (crossLock == null)
            {
                status?.Invoke("Anderer Arbeitsplatz ist gerade aktiv - abgebrochen.");
                return false;
            }
            await action();
            return true;
        }
        finally
        {
            crossLock?.Dispose();
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>
    /// Returns a real lock, a no-op lock when no shared directory is set or it cannot be created
    /// (the run continues without cross-client protection), or null when the two-minute wait ran
    /// out.
    /// </summary>
    private async Task<SyncLock?> AcquireCrossClientLock(string dir, Action<string>? status)
    {
        if (string.IsNullOrWhiteSpace(dir)) return SyncLock.NoOp();
        try { Directory.CreateDirectory(dir); }
        catch { status?.Invoke("Gemeinsames Verzeichnis nicht erreichbar - synce ohne Sperre."); return SyncLock.NoOp(); }

        // Bis zu 2 Minuten warten - der andere Sync ist meist wenige Sekunden lang.
        var deadline = DateTime.UtcNow.AddMinutes(2);
        int attempt = 0;
        while (true)
        {
            // Polls every 3 seconds until the deadline; with a 2-minute limit that is about 40
            // attempts. The holder name is only shown in the status text.
            var syncLock = SyncLock.TryAcquire(dir, out var holder);
            if (syncLock != null) return syncLock;
            // The deadline is checked only after a failed try, so at least one attempt is always
            // made even if the clock is already past it.
            if (DateTime.UtcNow >= deadline) return null;
            attempt++;
            status?.Invoke($"Warte auf anderen Arbeitsplatz ({holder ?? "unbekannt"})... ({attempt})");
            await Task.Delay(3000);
        }
    }

    /// <summary>
    /// CyterenId -> letzte bekannte Outlook-Version (als Baseline) aller Profile,
    /// damit Konflikte nur an Kontakten angezeigt werden, an denen wir beteiligt sind.
    /// </summary>
    private Dictionary<string, UnifiedContact?> MyContactsByCyterenId()
    {
        // Case-insensitive keys; when several profiles map the same CyterenId, the first
        // profile's LastOutlook is kept because of the ContainsKey check.
        var d = new Dictionary<string, UnifiedContact?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var p in _profileManager.GetProfiles())
                foreach (var m in _profileManager.GetMappings(p.Id))
                    if (!string.IsNullOrEmpty(m.CyterenId) && !d.ContainsKey(m.CyterenId))
                        d[m.CyterenId] = m.LastOutlook;
        }
        catch { /* nicht kritisch - zeige dann alles */ }
        return d;
    }
}

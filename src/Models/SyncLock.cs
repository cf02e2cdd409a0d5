namespace SelveLor.Models;

/// <summary>
/// Arbeitsplatzuebergreifende Sperre: die Datei sync.lock im gemeinsamen Verzeichnis.
/// Eine Sperre aelter als 30 Minuten stammt von einem abgestuerzten Lauf und wird uebernommen.
/// </summary>
public sealed class SyncLock : IDisposable
{
    private static readonly TimeSpan Stale = TimeSpan.FromMinutes(30);
    private readonly string? _file;

    private SyncLock(string? file) => _file = file;

    public static SyncLock NoOp() => new(null);

    /// <summary>Gibt null zurueck, wenn die Sperre belegt ist; <paramref name="holder"/> nennt dann ihren Inhaber.</summary>
    public static SyncLock? TryAcquire(string dir, out string? holder)
    {
        holder = null;
        var file = Path.Combine(dir, "sync.lock");
        try
        {
            if (File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > Stale)
                File.Delete(file);
            using (var writer = new StreamWriter(new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)))
                writer.Write($"{Environment.MachineName}\\{Environment.UserName} {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            return new SyncLock(file);
        }
        catch
        {
            try { holder = File.ReadAllText(file); } catch { }
            return null;
        }
    }

    public void Dispose()
    {
        if (_file == null) return;
        try { File.Delete(_file); } catch { }
    }
}

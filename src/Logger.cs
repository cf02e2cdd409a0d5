using System.Globalization;
using System.IO;
using System.Text;

namespace SelveLor.Services;

public static class Logger
{
    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SelveLor", "sync.log");

    private static readonly object _lock = new();
    /// <summary>
    /// Checked before each write, so the file can exceed this by one line before it rotates.
    /// </summary>
    private const long MaxBytes = 2L * 1024 * 1024; // 2 MB

    /// <summary>
    /// Schreibt eine Logzeile. Leise: ein blockierter Logdateizugriff bricht weder die Synchronisation
    /// noch einen Fehlerpfad ab.
    /// </summary>
    public static void Log(string message)
    {
        try
        {
            // The same lock guards write, prune, read and clear within this process. Other
            // processes are not excluded.
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                // Rotation keeps one backup. Reaching the limit again overwrites the older ".1"
                // file.
                Rotate();
                // This layout must match TryParseLineDate: '[' at index 0, 19 timestamp
                // characters, ']' at index 20.
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(LogFilePath, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Protokollieren darf den Lauf nicht abbrechen.
        }
    }

    private static void Rotate()
    {
        try
        {
            var fi = new FileInfo(LogFilePath);
            if (fi.Exists && fi.Length > MaxBytes)
            {
                string backup = LogFilePath + ".1";
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(LogFilePath, backup);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>Liest die aktuelle Logdatei. Bei Fehler eine leere Zeichenfolge.</summary>
    public static string ReadAll()
    {
        try
        {
            lock (_lock)
            {
                if (!File.Exists(LogFilePath)) return "";
                // FileShare.ReadWrite lets the file be read even while another handle holds it
                // open for writing.
                using var fs = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                return sr.ReadToEnd();
            }
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Entfernt Logzeilen, die aelter als <paramref name="days"/> Tage sind.
    /// Ein blockierter Dateizugriff wird leise ignoriert. Fehlt der Zeitstempel, wird die Zeile behalten.
    /// </summary>
    public static void PruneOlderThan(int days)
    {
        // Zero or negative days disable pruning instead of removing everything.
        if (days <= 0) return;
        try
        {
            lock (_lock)
            {
                if (!File.Exists(LogFilePath)) return;

                // The comparison uses local time, the same as the timestamps Log writes.
                var grenze = DateTime.Now.AddDays(-days);
                var zeilen = File.ReadAllLines(LogFilePath, Encoding.UTF8);
                var behalten = new List<string>(zeilen.Length);
                foreach (var zeile in zeilen)
                {
                    // Unparsable lines are kept, so continuation lines of multi-line messages stay
                    // even when their entry is old.
                    if (!TryParseLineDate(zeile, out var zeitpunkt) || zeitpunkt >= grenze)
                        behalten.Add(zeile);
                }

                // The file is rewritten only when something was actually removed. The backup file
                // is never pruned.
                if (behalten.Count != zeilen.Length)
                    File.WriteAllLines(LogFilePath, behalten, Encoding.UTF8);
            }
        }
        catch
        {
            // Auch hier gilt: das Protokoll darf den Lauf nicht abbrechen.
        }
    }

    /// <summary>
    /// Liest den Zeitstempel am Anfang einer Zeile ("[yyyy-MM-dd HH:mm:ss] ..."), wie <see cref="Log"/>
    /// ihn schreibt. Eine Fortsetzungszeile ohne Zeitstempel ergibt "nicht parsbar".
    /// </summary>
    private static bool TryParseLineDate(string? line, out DateTime dt)
    {
        dt = default;
        // Example: "[2024-01-02 03:04:05] x" has length 23, and characters 1 through 19 hold the
        // timestamp.
        return line != null
            && line.Length >= 21 && line[0] == '[' && line[20] == ']'
            && DateTime.TryParseExact(line.Substring(1, 19), "yyyy-MM-dd HH:mm:ss",
                   CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
    }

    /// <summary>Loescht die aktuelle Logdatei samt Backup.</summary>
    public static void Clear()
    {
        try
        {
            lock (_lock)
            {
                if (File.Exists(LogFilePath)) File.Delete(LogFilePath);
                string backup = LogFilePath + ".1";
                if (File.Exists(backup)) File.Delete(backup);
            }
        }
        catch
        {
            // ignore
        }
    }
}

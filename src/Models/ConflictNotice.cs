namespace SelveLor.Models;

/// <summary>Ein Feld-Konflikt, wie er fuer andere Arbeitsplaetze im gemeinsamen Verzeichnis liegt.</summary>
public class ConflictNotice : FieldConflict
{
    public string Id { get; set; } = "";
    public string ByHost { get; set; } = "";
    public string ByUser { get; set; } = "";
    public string TimestampUtc { get; set; } = "";

    public override string ToString() => $"{base.ToString()} (gefunden von {ByUser} auf {ByHost})";
}

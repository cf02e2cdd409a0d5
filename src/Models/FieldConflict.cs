namespace SelveLor.Models;

/// <summary>Ein Feld, das seit dem letzten Abgleich auf beiden Seiten verschieden geaendert wurde.</summary>
public class FieldConflict
{
    public string CyterenId { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string Field { get; set; } = "";
    public string FieldKey { get; set; } = "";
    public string OutlookValue { get; set; } = "";
    public string CyterenValue { get; set; } = "";
    public string Winner { get; set; } = "";

    public override string ToString() =>
        $"{ContactName}, {Field}: Outlook '{OutlookValue}' / Telefonanlage '{CyterenValue}' -> {Winner} gewinnt";
}

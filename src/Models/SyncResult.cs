namespace SelveLor.Models;

public class SyncResult
{
    public string ProfileName { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Errors { get; set; }
    public List<string> Changes { get; set; } = new();
    public List<string> ErrorMessages { get; set; } = new();
    public List<FieldConflict> Conflicts { get; set; } = new();
}

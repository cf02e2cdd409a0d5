namespace SelveLor.Models;

public enum SyncDirection
{
    Bidirectional,
    OutlookToCyteren,
    CyterenToOutlook
}

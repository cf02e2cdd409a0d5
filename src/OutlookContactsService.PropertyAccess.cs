using System;
using System.Reflection;
using SelveLor.Models;

namespace SelveLor.Services;

/// <summary>
/// Liest Kontakte aus Outlook — mit COMPLETE COM-Fehlerbehandlung.
/// OHNE dieses using Interop.Outlook.
/// Alle Property-Zugriffe laufen ueber Reflection.InvokeMember (CA1416-sicher).
/// </summary>
public partial class OutlookContactsService : IDisposable
{
    /// <summary>
    /// Sicherer COM-Property-Zugriff ohne Interop.
    /// Gibt "" zurueck wenn Property nicht existiert oder COM-Fehler auftritt.
    /// </summary>
    private static string SafeGet(dynamic ci, string property)
    {
        // Any failure, such as a missing property or a COM error, yields "" so one bad field never
        // stops the sync; callers cannot tell a missing field from an empty one.
        try
        {
            // A null property value also becomes "", never null.
            return ((object?)ci.GetType().InvokeMember(property,
                BindingFlags.GetProperty, null, ci, null))?.ToString() ?? "";
        }
        catch { return ""; }
    }
}

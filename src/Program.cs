using SelveLor.Models;
using SelveLor.UI;
using SelveLor.Utils;

namespace SelveLor;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Auf per Richtlinie gesperrten PCs greift die Einstellung erst, wenn das Programm einmal als Admin laeuft.
        OutlookSecurityHelper.ApplyPromptSetting(UserSettings.Load().AutoAcceptOutlookPrompt);
        Application.Run(new MainForm());
    }
}

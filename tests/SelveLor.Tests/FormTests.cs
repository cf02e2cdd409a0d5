using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using SelveLor.Models;
using SelveLor.Services;
using SelveLor.Stubs;
using SelveLor.UI;

namespace SelveLor.Tests;

/// <summary>
/// xUnit builds a new instance per test, so each test gets its own PhoneServer, stopped in Dispose.
/// </summary>
public class FormTests : IDisposable
{
    private readonly PhoneServer _server = SyncTests.StartServer();
    private readonly ProfileManager _profiles = new();

    public void Dispose() => _server.Stop();

    /// <summary>
    /// Reads a private form field by name. Renaming that field breaks the tests only at run time,
    /// with a NullReferenceException.
    /// </summary>
    private static T Get<T>(Form form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Pumps the message loop so the forms' asynchronous work can finish on the UI thread. It gives
    /// up after 30 seconds and then fails the assert.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(30);
        while (!done() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    [Fact]
    public void ProfileFormLoadsTheAddressBooksAndSavesTheProfile()
    {
        using var form = new ProfileForm(_profiles, null);
        form.Show();
        Get<TextBox>(form, "_txtName").Text = "Formular";
        Get<TextBox>(form, "_txtHost").Text = "127.0.0.1";
        Get<NumericUpDown>(form, "_numPort").Value = _server.Port;
        Get<CheckBox>(form, "_chkSsl").Checked = false;
        Get<TextBox>(form, "_txtLogin").Text = "anna";
        var password = Get<TextBox>(form, "_txtPassword");
        var load = Get<Button>(form, "_btnLoadBooks");
        var status = Get<Label>(form, "_lblBooksStatus");
        var books = Get<ComboBox>(form, "_cmbAddressBook");

        password.Text = "falsch";
        load.PerformClick();
        // A wrong password must re-enable the button and report failure in the status label.
        WaitFor(() => load.Enabled && status.Text.Contains("fehlgeschlagen"));
        password.Text = "geheim";
        load.PerformClick();
        WaitFor(() => load.Enabled && books.Items.Count == 3);
        // Index 1 is expected to be anna's personal book, hence UserId "1" below.
        books.SelectedIndex = 1;
        Get<TextBox>(form, "_txtOutlookFolder").Text = SyncTests.Kontakte;
        // Index 2 is expected to mean CyterenToOutlook.
        Get<ComboBox>(form, "_cmbDirection").SelectedIndex = 2;
        Get<Button>(form, "_btnOk").PerformClick();

        var saved = _profiles.GetProfiles().Single(p => p.Name == "Formular");
        Assert.Equal(("Persoenliches Adressbuch", "1", "Kontakte", SyncDirection.CyterenToOutlook, "anna", "geheim"),
            (saved.AddressBook.Name, saved.AddressBook.UserId, saved.OutlookFolderName, saved.SyncDirection, saved.Connection.LoginId, saved.Connection.Password));
    }

    [Fact]
    public void SettingsFormSavesEverySettingTheAutostartAndPrunesTheLog()
    {
        // This entry is 10 days old, so a retention of 5 days must prune it on save.
        File.WriteAllLines(Logger.LogFilePath, [$"[{DateTime.Now.AddDays(-10):yyyy-MM-dd HH:mm:ss}] alt"]);
        using var form = new SettingsForm();
        form.Show();
        foreach (var box in new[] { "_chkStartMinimized", "_chkSyncOnStart", "_chkAutoAcceptOutlook", "_chkAutostartUser" })
            Get<CheckBox>(form, box).Checked = true;
        Get<CheckBox>(form, "_chkNotifGeneral").Checked = false;
        Get<CheckBox>(form, "_chkNotifWarn").Checked = false;
        Get<NumericUpDown>(form, "_numLogRetention").Value = 5;
        // The surrounding spaces must be trimmed on save.
        Get<TextBox>(form, "_txtSharedDir").Text = " /tmp/gemeinsam ";
        Get<Button>(form, "_btnSave").PerformClick();

        var s = UserSettings.Load();
        Assert.Equal((true, true, true, false, false, 5, "/tmp/gemeinsam"),
            (s.StartMinimized, s.SyncOnStart, s.AutoAcceptOutlookPrompt, s.NotificationsEnabled, s.NotifyWarningsErrors, s.LogRetentionDays, s.SharedDirectory));
        Assert.True(AutostartManager.GetUserAutostart());
        // Auto-accepting the Outlook prompt is expected to write ObjectModelGuard 2 under the
        // current user's Outlook security key.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Security"))
            Assert.Equal(2, key?.GetValue("ObjectModelGuard"));
        Assert.DoesNotContain("alt", Logger.ReadAll());
    }

    [Fact]
    public void SyncOnStartSyncsEachProfileWhileTheWindowStaysInTheTray()
    {
        // Clears all profiles so that only this one is synced.
        _profiles.SaveProfiles([]);
        var profile = SyncTests.NewProfile(_server.Port);
        profile.Name = "Beim Start";
        _profiles.AddProfile(profile);
        // Saved before MainForm is built, so the form sees these settings when it starts.
        new UserSettings { SyncOnStart = true, StartMinimized = true }.Save();

        using var form = new MainForm();
        form.Show();

        Assert.False(form.Visible);
        var log = Get<TextBox>(form, "_txtLog");
        WaitFor(() => log.Text.Contains("Sync fertig: Beim Start"));
        Assert.NotEqual("", _profiles.GetProfile(profile.Id)!.LastSync);
    }

    [Fact]
    public void TheSyncWindowStaysOpenWhileItsSyncRuns()
    {
        var shared = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        new UserSettings { SharedDirectory = shared }.Save();
        // A fresh lock file from another workstation keeps the sync from finishing until the file
        // is deleted. The wrong password then makes it end quickly.
        File.WriteAllText(Path.Combine(shared, "sync.lock"), "anderer Arbeitsplatz");
        using var form = new SyncProgressForm(SyncTests.NewProfile(_server.Port, password: "falsch"));
        form.Show();
        var close = Get<Button>(form, "_btnClose");

        Get<Button>(form, "_btnStart").PerformClick();
        // Closing is ignored while the sync runs.
        form.Close();
        Assert.True(form.Visible);

        File.Delete(Path.Combine(shared, "sync.lock"));
        WaitFor(() => close.Enabled);
        form.Close();
        Assert.False(form.Visible);
    }
}

namespace SelveLor.UI;

using SelveLor.Models;
using SelveLor.Services;

public class MainForm : Form
{
    private readonly ProfileManager _profileManager = new();
    private readonly SyncCoordinator _coordinator = new();
    private bool _started;
    private ListView _lstProfiles;
    private TextBox _txtLog;
    private Label _lblStatus;
    private NotifyIcon _trayIcon;

    public MainForm()
    {
        InitializeComponent();
        RefreshAll();
    }

    private void InitializeComponent()
    {
        Text = "SelveLor - Kontaktabgleich Outlook / Telefonanlage";
        Size = new Size(810, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9);

        _lstProfiles = new ListView
        {
            Left = 12, Top = 12, Width = 560, Height = 190,
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false
        };
        _lstProfiles.Columns.Add("Profil", 170);
        _lstProfiles.Columns.Add("Telefonanlage", 90);
        _lstProfiles.Columns.Add("Richtung", 170);
        _lstProfiles.Columns.Add("Letzter Sync", 125);
        _lstProfiles.DoubleClick += (_, _) => EditProfile();

        int top = 12;
        Button AddButton(string text, Action click)
        {
            var button = new Button { Text = text, Left = 584, Top = top, Width = 200, Height = 28 };
            button.Click += (_, _) => click();
            top += 34;
            return button;
        }
        var buttons = new[]
        {
            AddButton("Neues Profil...", () => EditProfile(true)),
            AddButton("Bearbeiten...", () => EditProfile()),
            AddButton("Loeschen", DeleteProfile),
            AddButton("Synchronisieren...", SyncProfile),
            AddButton("Dubletten zusammenfuehren...", async () => await DedupeAsync()),
            AddButton("Einstellungen...", () => { using var dlg = new SettingsForm(); dlg.ShowDialog(this); RefreshAll(); })
        };

        var lblLog = new Label { Text = "Protokoll:", Left = 12, Top = 212, AutoSize = true };
        _txtLog = new TextBox
        {
            Left = 12, Top = 232, Width = 560, Height = 250,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Font = new Font("Consolas", 9)
        };
        var btnClearLog = new Button { Text = "Protokoll leeren", Left = 584, Top = 232, Width = 200, Height = 28 };
        btnClearLog.Click += (_, _) =>
        {
            Logger.Clear();
            RefreshAll();
        };
        _lblStatus = new Label { Left = 12, Top = 492, Width = 770, Height = 20, ForeColor = Color.Gray };

        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Oeffnen", null, (_, _) => ShowWindow());
        trayMenu.Items.Add("Beenden", null, (_, _) => Close());
        _trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "SelveLor", ContextMenuStrip = trayMenu, Visible = true };
        _trayIcon.DoubleClick += (_, _) => ShowWindow();
        FormClosed += (_, _) => _trayIcon.Dispose();

        Controls.AddRange(buttons);
        Controls.AddRange(new Control[] { _lstProfiles, lblLog, _txtLog, btnClearLog, _lblStatus });
    }

    /// <summary>
    /// Beim ersten Anzeigen: Einstellung "Minimiert starten" (nur Tray-Symbol) und
    /// "Beim Start automatisch synchronisieren".
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (!_started)
        {
            _started = true;
            var settings = UserSettings.Load();
            if (settings.StartMinimized) value = false;
            if (!IsHandleCreated) CreateHandle();
            if (settings.SyncOnStart) BeginInvoke(new Action(async () => await SyncAllAsync()));
        }
        base.SetVisibleCore(value);
    }

    private void ShowWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void SetStatus(string message)
    {
        if (InvokeRequired) { BeginInvoke(new Action(() => SetStatus(message))); return; }
        _lblStatus.Text = message;
    }

    private void RefreshAll()
    {
        var selectedId = SelectedProfile()?.Id;
        _lstProfiles.Items.Clear();
        foreach (var p in _profileManager.GetProfiles())
        {
            var lastSync = DateTime.TryParse(p.LastSync, out var t) ? t.ToString("dd.MM.yyyy HH:mm") : "-";
            var item = new ListViewItem(new[] { p.Name, p.Connection.System.ToString(), ProfileForm.DirectionText(p.SyncDirection), lastSync }) { Tag = p };
            item.Selected = p.Id == selectedId;
            _lstProfiles.Items.Add(item);
        }
        _txtLog.Text = Logger.ReadAll();
        _txtLog.SelectionStart = _txtLog.TextLength;
        _txtLog.ScrollToCaret();
    }

    private SyncProfile? SelectedProfile() =>
        _lstProfiles.SelectedItems.Count > 0 ? _lstProfiles.SelectedItems[0].Tag as SyncProfile : null;

    private SyncProfile? RequireProfile()
    {
        var profile = SelectedProfile();
        if (profile == null)
            MessageBox.Show(this, "Bitte zuerst ein Profil auswaehlen.", "SelveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return profile;
    }

    private void EditProfile(bool isNew = false)
    {
        var profile = isNew ? null : RequireProfile();
        if (!isNew && profile == null) return;
        using var dlg = new ProfileForm(_profileManager, profile);
        if (dlg.ShowDialog(this) == DialogResult.OK) RefreshAll();
    }

    private void DeleteProfile()
    {
        if (RequireProfile() is not { } profile) return;
        if (MessageBox.Show(this, $"Profil '{profile.Name}' wirklich loeschen?", "Profil loeschen",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _profileManager.DeleteProfile(profile.Id);
        RefreshAll();
    }

    private void SyncProfile()
    {
        if (RequireProfile() is not { } profile) return;
        using (var dlg = new SyncProgressForm(profile)) dlg.ShowDialog(this);
        RefreshAll();
    }

    /// <summary>Gleicht nach dem Start alle Profile nacheinander ab.</summary>
    private async Task SyncAllAsync()
    {
        foreach (var profile in _profileManager.GetProfiles())
        {
            var engine = new SyncEngine();
            var outcome = await _coordinator.RunAsync(profile, () => Task.Run(() => engine.SyncProfileAsync(profile)), SetStatus);
            Notify(profile, outcome);
            RefreshAll();
        }
        SetStatus("Automatischer Abgleich beendet.");
    }

    private void Notify(SyncProfile profile, SyncCoordinator.SyncOutcome outcome)
    {
        var settings = UserSettings.Load();
        var result = outcome.Result;
        var warnings = new List<string>();
        if (outcome.Error != null) warnings.Add("Fehler: " + outcome.Error.Message);
        if (result != null) warnings.AddRange(result.ErrorMessages.Concat(result.Conflicts.Select(c => "Konflikt: " + c)));
        warnings.AddRange(outcome.RemoteNotices.Select(n => "Konflikt an anderem Arbeitsplatz: " + n));

        if (settings.NotifyWarningsErrors && warnings.Count > 0)
            _trayIcon.ShowBalloonTip(10000, $"SelveLor - {profile.Name}", string.Join("\n", warnings), ToolTipIcon.Warning);
        else if (settings.NotificationsEnabled && result != null)
            _trayIcon.ShowBalloonTip(5000, $"SelveLor - {profile.Name}",
                $"{result.Created} erstellt, {result.Updated} aktualisiert, {result.Errors} Fehler", ToolTipIcon.Info);
    }

    private async Task DedupeAsync()
    {
        if (RequireProfile() is not { } profile) return;
        var dedupe = new DedupeService();
        dedupe.OnProgress += SetStatus;
        try
        {
            await _coordinator.RunExclusiveAsync(async () =>
            {
                var plan = await dedupe.AnalyzeAsync(profile);
                if (!plan.HasWork)
                {
                    MessageBox.Show(this, "Keine Dubletten gefunden.", "Dubletten", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var question = $"Telefonanlage: {plan.RemoteGroups.Count} Gruppe(n), {plan.RemoteDeletions} Kontakt(e) zu loeschen\n" +
                               $"Outlook: {plan.OutlookGroups.Count} Gruppe(n), {plan.OutlookDeletions} Kontakt(e) zu loeschen\n\n" +
                               "Jede Gruppe wird im ueberlebenden Kontakt zusammengefuehrt, die uebrigen werden geloescht. Fortfahren?";
                if (MessageBox.Show(this, question, "Dubletten zusammenfuehren", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                var report = await dedupe.ExecuteAsync(profile);
                MessageBox.Show(this,
                    $"Telefonanlage: {report.RemoteMerged} Gruppe(n) zusammengefuehrt, {report.RemoteDeleted} geloescht\n" +
                    $"Outlook: {report.OutlookMerged} Gruppe(n) zusammengefuehrt, {report.OutlookDeleted} geloescht\n" +
                    $"Fehler: {report.Errors}" + string.Concat(report.Messages.Select(m => "\n" + m)),
                    "Dubletten zusammenfuehren", MessageBoxButtons.OK,
                    report.Errors > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }, SetStatus);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Fehler: " + ex.Message, "Dubletten zusammenfuehren", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        RefreshAll();
    }
}

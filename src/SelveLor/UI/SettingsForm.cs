namespace SelveLor.UI;

using SelveLor.Models;
using SelveLor.Services;

public class SettingsForm : Form
{
    private readonly UserSettings _settings;
    private CheckBox _chkStartMinimized;
    private CheckBox _chkSyncOnStart;
    private CheckBox _chkAutoAcceptOutlook;
    private CheckBox _chkNotifGeneral;
    private CheckBox _chkNotifWarn;
    private CheckBox _chkAutostartUser;
    private CheckBox _chkAutostartAll;
    private NumericUpDown _numLogRetention;
    private TextBox _txtSharedDir;
    private Button _btnBrowseShared;
    private Button _btnSave;
    private Button _btnCancel;

    public SettingsForm()
    {
        // Settings load before InitializeComponent because the control initializers read their
        // starting values from _settings.
        _settings = UserSettings.Load();
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        Text = "Einstellungen";
        Size = new Size(380, 250);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9);

        _chkStartMinimized = new CheckBox
        {
            Text = "Minimiert starten (nur im System Tray)",
            Left = 20, Top = 24, AutoSize = true,
            Checked = _settings.StartMinimized
        };

        _chkSyncOnStart = new CheckBox
        {
            Text = "Beim Start automatisch synchronisieren",
            Left = 20, Top = 52, AutoSize = true,
            Checked = _settings.SyncOnStart
        };

        _chkAutoAcceptOutlook = new CheckBox
        {
            Text = "Outlook-Sicherheitsabfrage automatisch erlauben",
            Left = 20, Top = 80, AutoSize = true,
            Checked = _settings.AutoAcceptOutlookPrompt
        };

        var lblAutoAcceptHint = new Label
        {
            Text = "Hinweis: Outlook muss nach Aenderung neu gestartet werden." +
                   (UserSettings.IsOutlookSecurityLockedByPolicy()
                        ? "\nAuf Domaenen-PCs: App einmalig als Admin starten!"
                        : ""),
            Left = 38, Top = 102, Width = 320, Height = 36,
            ForeColor = UserSettings.IsOutlookSecurityLockedByPolicy() ? Color.OrangeRed : Color.Gray,
            Font = new Font("Segoe UI", 8)
        };

        _chkNotifGeneral = new CheckBox
        {
            Text = "Tray-Benachrichtigungen (allgemein)",
            Left = 20, Top = 144, AutoSize = true,
            Checked = _settings.NotificationsEnabled
        };

        _chkNotifWarn = new CheckBox
        {
            Text = "Benachrichtigungen bei Warnungen/Fehlern (Konflikte, Fehler)",
            Left = 20, Top = 170, AutoSize = true,
            Checked = _settings.NotifyWarningsErrors
        };

        var lblRetention = new Label
        {
            Text = "Protokoll auto-leeren - Eintraege aelter als (Tage, 0 = aus):",
            Left = 20, Top = 204, AutoSize = true
        };
        _numLogRetention = new NumericUpDown
        {
            Left = 305, Top = 200, Width = 55,
            Minimum = 0, Maximum = 3650,
            Value = Math.Max(0, Math.Min(3650, _settings.LogRetentionDays))
        };

        var lblShared = new Label
        {
            Text = "Gemeinsames Verzeichnis fuer Sync-Sperre (Mehrplatz, optional):",
            Left = 20, Top = 240, AutoSize = true
        };
        _txtSharedDir = new TextBox
        {
            Left = 20, Top = 262, Width = 250,
            Text = _settings.SharedDirectory
        };
        _btnBrowseShared = new Button
        {
            Text = "...", Left = 274, Top = 261, Width = 36, Height = 24
        };
        _btnBrowseShared.Click += (_, _) => BrowseSharedDir();
        var lblSharedHint = new Label
        {
            Text = "Netzlaufwerk/UNC, das alle Arbeitsplaetze erreichen. Leer = keine\nclientuebergreifende Sperre (nur Schutz auf diesem PC).",
            Left = 20, Top = 288, Width = 330, Height = 32,
            ForeColor = Color.Gray, Font = new Font("Segoe UI", 8)
        };

        // Autostart-Optionen (bei Windows-Anmeldung starten)
        bool admin = AutostartManager.IsAdmin();
        var lblAutostart = new Label
        {
            Text = "Autostart (bei Windows-Anmeldung starten)",
            Left = 12, Top = 332, AutoSize = true,
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };
        _chkAutostartUser = new CheckBox
        {
            Text = "Nur fuer diesen Benutzer",
            Left = 20, Top = 360, AutoSize = true,
            Checked = AutostartManager.GetUserAutostart()
        };
        _chkAutostartAll = new CheckBox
        {
            Text = "Fuer alle Benutzer" + (admin ? "" : " (nur mit Admin-Rechten aenderbar)"),
            Left = 20, Top = 386, AutoSize = true,
            Checked = AutostartManager.GetMachineAutostart(),
            Enabled = admin
        };

        _btnSave = new Button
        {
            Text = "Speichern",
            Left = 95, Top = 422, Width = 85, Height = 28,
            DialogResult = DialogResult.None
        };
        _btnSave.Click += (_, _) => Save();

        _btnCancel = new Button
        {
            Text = "Abbrechen",
            Left = 189, Top = 422, Width = 85, Height = 28,
            DialogResult = DialogResult.Cancel
        };

        Size = new Size(380, 512);

        Controls.AddRange(new Control[]
        {
            _chkStartMinimized, _chkSyncOnStart, _chkAutoAcceptOutlook, lblAutoAcceptHint,
            _chkNotifGeneral, _chkNotifWarn, lblRetention, _numLogRetention,
            lblShared, _txtSharedDir, _btnBrowseShared, lblSharedHint,
            lblAutostart, _chkAutostartUser, _chkAutostartAll,
            _btnSave, _btnCancel
        });
        AcceptButton = _btnSave;
        CancelButton = _btnCancel;
    }

    private void BrowseSharedDir()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Gemeinsames Verzeichnis fuer die Sync-Sperre waehlen",
        };
        if (!string.IsNullOrWhiteSpace(_txtSharedDir.Text))
        {
            // An invalid or inaccessible stored path is ignored, so the dialog still opens at its
            // default location.
            try { dlg.SelectedPath = _txtSharedDir.Text; } catch { }
        }
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _txtSharedDir.Text = dlg.SelectedPath;
    }

    private void Save()
    {
        _settings.StartMinimized = _chkStartMinimized.Checked;
        _settings.SyncOnStart = _chkSyncOnStart.Checked;
        _settings.AutoAcceptOutlookPrompt = _chkAutoAcceptOutlook.Checked;
        _settings.NotificationsEnabled = _chkNotifGeneral.Checked;
        _settings.NotifyWarningsErrors = _chkNotifWarn.Checked;
        _settings.LogRetentionDays = (int)_numLogRetention.Value;
        // Trimmed before saving. An empty value means there is no cross-workstation lock, only
        // protection on this PC.
        _settings.SharedDirectory = _txtSharedDir.Text.Trim();
        _settings.Save();

        // Protokoll sofort anhand der (ggf. geaenderten) Aufbewahrungsdauer leeren.
        Services.Logger.PruneOlderThan(_settings.LogRetentionDays);

        // Autostart (eigene Checkbox-Konstellation -> immer uebernehmen)
        AutostartManager.SetUserAutostart(_chkAutostartUser.Checked);
        // The machine-wide entry is written only with admin rights, and only a failed write gets a
        // warning. The user entry above is rewritten on every save, even if unchanged.
        if (AutostartManager.IsAdmin() && !AutostartManager.SetMachineAutostart(_chkAutostartAll.Checked))
        {
            MessageBox.Show(this,
                "Autostart fuer alle Benutzer konnte nicht geaendert werden (Rechte?).",
                "Autostart", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // The Save button has DialogResult None, so the dialog stays open until saving and
        // autostart handling have finished here.
        DialogResult = DialogResult.OK;
        Close();
    }
}

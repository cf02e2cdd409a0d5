namespace SelveLor.UI;

using SelveLor.Models;
using SelveLor.Services;

public class SyncProgressForm : Form
{
    private readonly SyncProfile _profile;
    private readonly SyncEngine _engine = new();
    private readonly SyncCoordinator _coordinator = new();
    private TextBox _txtLog;
    private ProgressBar _progressBar;
    private Button _btnClose;
    private Button _btnStart;
    private Label _lblResult;

    public SyncProgressForm(SyncProfile profile)
    {
        _profile = profile;
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        Text = $"Synchronisation - {_profile.Name}";
        Size = new Size(500, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9);

        var lblInfo = new Label
        {
            Text = $"{_profile.Connection.Host} ({_profile.AddressBook.Name}) <-> {_profile.OutlookFolderName}",
            Left = 12, Top = 12, Width = 460, AutoSize = false, Height = 20
        };

        _progressBar = new ProgressBar
        {
            Left = 12, Top = 38, Width = 460, Height = 22,
            Style = ProgressBarStyle.Blocks, Value = 0
        };

        _txtLog = new TextBox
        {
            Left = 12, Top = 68, Width = 460, Height = 200,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(30, 30, 30),
            ForeColor = Color.FromArgb(212, 212, 212),
            Font = new Font("Consolas", 9)
        };

        _lblResult = new Label
        {
            Left = 12, Top = 276, Width = 460, Height = 40,
            AutoSize = false, ForeColor = Color.Gray
        };

        _btnStart = new Button
        {
            Text = "Synchronisation starten",
            Left = 12, Top = 322, Width = 180, Height = 30,
        };
        _btnStart.Click += async (_, _) => await RunSync();

        _btnClose = new Button
        {
            Text = "Schliessen",
            Left = 380, Top = 322, Width = 90, Height = 30,
            DialogResult = DialogResult.Cancel
        };

        Controls.AddRange(new Control[] { lblInfo, _progressBar, _txtLog, _lblResult, _btnStart, _btnClose });
        CancelButton = _btnClose;
        // The title bar's close box and Alt+F4 follow the close button.
        FormClosing += (_, e) => e.Cancel |= e.CloseReason == CloseReason.UserClosing && !_btnClose.Enabled;
    }

    private void AppendLog(string message)
    {
        // Progress events are raised from the Task.Run thread, so they are marshalled to the UI
        // thread before touching the text box.
        if (InvokeRequired) { Invoke(() => AppendLog(message)); return; }
        _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
    }

    private async Task RunSync()
    {
        // Both buttons stay disabled while a run is active, so the window can be neither closed
        // nor restarted mid-sync.
        _btnStart.Enabled = false;
        _btnClose.Enabled = false;
        _progressBar.Style = ProgressBarStyle.Marquee;
        _lblResult.Text = "";

        // Der eigentliche Sync-Lauf.
        Func<Task<SyncResult>> performSync = async () =>
        {
            // The handler is attached per run and removed in finally, so repeated runs never log
            // each line twice.
            _engine.OnProgress += AppendLog;
            try { return await Task.Run(() => _engine.SyncProfileAsync(_profile)); }
            finally { _engine.OnProgress -= AppendLog; }
        };

        // The coordinator may skip the run instead of invoking performSync; the skip reason then
        // comes back in outcome.
        var outcome = await _coordinator.RunAsync(_profile, performSync, AppendLog);

        // Marquee has no value, so the bar returns to Blocks and shows full for every outcome,
        // including skip and error.
        _progressBar.Style = ProgressBarStyle.Blocks;
        _progressBar.Value = 100;

        if (outcome.Skipped)
        {
            _lblResult.Text = outcome.SkipReason;
            _lblResult.ForeColor = Color.OrangeRed;
            AppendLog(outcome.SkipReason);
        }
        else if (outcome.Error != null)
        {
            _lblResult.Text = $"Fehler: {outcome.Error.Message}";
            _lblResult.ForeColor = Color.Red;
            AppendLog($"FEHLER: {outcome.Error.Message}");
        }
        else
        {
            // Result is set whenever the run was neither skipped nor failed.
            var result = outcome.Result!;
            _lblResult.Text = $"Erstellt: {result.Created}  |  Aktualisiert: {result.Updated}  |  Fehler: {result.Errors}";
            _lblResult.ForeColor = result.Errors > 0 ? Color.OrangeRed : Color.Green;

            // Konflikte, die ein anderer Arbeitsplatz gefunden hat.
            foreach (var n in outcome.RemoteNotices)
                AppendLog($"Konflikt an anderem Arbeitsplatz: {n}");

            foreach (var conflict in result.Conflicts)
                AppendLog($"KONFLIKT: {conflict}");

            if (result.ErrorMessages.Count > 0)
            {
                AppendLog("--- Fehler ---");
                foreach (var err in result.ErrorMessages)
                    AppendLog(err);
            }
        }

        _btnStart.Enabled = true;
        _btnStart.Text = "Erneut synchronisieren";
        _btnClose.Enabled = true;
    }
}

namespace SelveLor.UI;

using SelveLor.Models;
using SelveLor.Services;

public class ProfileForm : Form
{
    private static readonly string[] DirectionTexts =
    {
        "Beidseitig abgleichen",
        "Outlook -> Telefonanlage (ersetzen)",
        "Telefonanlage -> Outlook (ersetzen)"
    };

    private readonly ProfileManager _profileManager;
    private readonly SyncProfile _profile;
    private readonly bool _isNew;
    private TextBox _txtName;
    private ComboBox _cmbSystem;
    private TextBox _txtHost;
    private NumericUpDown _numPort;
    private CheckBox _chkSsl;
    private TextBox _txtLogin;
    private TextBox _txtPassword;
    private ComboBox _cmbAddressBook;
    private Button _btnLoadBooks;
    private Label _lblBooksStatus;
    private TextBox _txtOutlookFolder;
    private ComboBox _cmbDirection;
    private Button _btnOk;
    private Button _btnCancel;

    /// <summary>Ohne Profil wird ein neues angelegt.</summary>
    public ProfileForm(ProfileManager profileManager, SyncProfile? profile)
    {
        _profileManager = profileManager;
        _isNew = profile == null;
        _profile = profile ?? new SyncProfile();
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        Text = _isNew ? "Neues Profil" : $"Profil bearbeiten - {_profile.Name}";
        Size = new Size(470, 500);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9);

        var connection = _profile.Connection;
        var controls = new List<Control>();
        int top = 16;
        T Row<T>(string caption, T control, int width = 270) where T : Control
        {
            controls.Add(new Label { Text = caption, Left = 20, Top = top + 3, Width = 130 });
            control.SetBounds(150, top, width, control.Height);
            controls.Add(control);
            top += 32;
            return control;
        }

        _txtName = Row("Name:", new TextBox { Text = _profile.Name });
        _cmbSystem = Row("Telefonanlage:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        _cmbSystem.Items.AddRange(Enum.GetNames(typeof(PhoneSystem)));
        _cmbSystem.SelectedIndex = (int)connection.System;
        _txtHost = Row("Server:", new TextBox { Text = connection.Host });
        _numPort = Row("Port:", new NumericUpDown { Minimum = 1, Maximum = 65535, Value = Math.Max(1, Math.Min(65535, connection.Port)) }, 80);
        _chkSsl = new CheckBox { Text = "SSL (https)", Left = 250, Top = top - 32, AutoSize = true, Checked = connection.UseSsl };
        _txtLogin = Row("Benutzer:", new TextBox { Text = connection.LoginId });
        _txtPassword = Row("Passwort:", new TextBox { Text = connection.Password, UseSystemPasswordChar = true });
        _cmbAddressBook = Row("Adressbuch:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(RemoteAddressBook.Name) });
        if (!string.IsNullOrEmpty(_profile.AddressBook.Name))
        {
            _cmbAddressBook.Items.Add(_profile.AddressBook);
            _cmbAddressBook.SelectedIndex = 0;
        }
        _btnLoadBooks = new Button { Text = "Adressbuecher laden", Left = 150, Top = top, Width = 150, Height = 26 };
        _btnLoadBooks.Click += async (_, _) => await LoadAddressBooksAsync();
        _lblBooksStatus = new Label { Left = 150, Top = top + 30, Width = 290, Height = 32, ForeColor = Color.Gray };
        top += 70;
        _txtOutlookFolder = Row("Outlook-Ordner:", new TextBox { Text = _profile.OutlookFolderPath });
        var lblFolderHint = new Label
        {
            Text = @"z. B. \\Persoenliche Ordner\Kontakte; leer = Standard-Kontaktordner",
            Left = 150, Top = top - 6, Width = 290, Height = 30, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8)
        };
        top += 28;
        _cmbDirection = Row("Richtung:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        _cmbDirection.Items.AddRange(DirectionTexts);
        _cmbDirection.SelectedIndex = (int)_profile.SyncDirection;

        _btnOk = new Button { Text = "OK", Left = 150, Top = top + 12, Width = 85, Height = 28 };
        _btnOk.Click += (_, _) => Save();
        _btnCancel = new Button { Text = "Abbrechen", Left = 245, Top = top + 12, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };

        controls.AddRange(new Control[] { _chkSsl, _btnLoadBooks, _lblBooksStatus, lblFolderHint, _btnOk, _btnCancel });
        Controls.AddRange(controls.ToArray());
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;
    }

    public static string DirectionText(SyncDirection direction) => DirectionTexts[(int)direction];

    private SystemConnection ReadConnection() => new()
    {
        System = (PhoneSystem)_cmbSystem.SelectedIndex,
        Host = _txtHost.Text.Trim(),
        Port = (int)_numPort.Value,
        UseSsl = _chkSsl.Checked,
        LoginId = _txtLogin.Text.Trim(),
        Password = _txtPassword.Text
    };

    private async Task LoadAddressBooksAsync()
    {
        _btnLoadBooks.Enabled = false;
        _lblBooksStatus.ForeColor = Color.Gray;
        _lblBooksStatus.Text = "Verbinde...";
        try
        {
            using var backend = ContactBackendFactory.Create(ReadConnection());
            if (!await backend.LoginAsync())
            {
                _lblBooksStatus.ForeColor = Color.Red;
                _lblBooksStatus.Text = "Anmeldung fehlgeschlagen - Server und Zugangsdaten pruefen.";
                return;
            }
            var books = await backend.GetAddressBooksAsync();
            await backend.LogoutAsync();

            var current = _cmbAddressBook.SelectedItem as RemoteAddressBook;
            _cmbAddressBook.Items.Clear();
            foreach (var book in books) _cmbAddressBook.Items.Add(book);
            _cmbAddressBook.SelectedItem = books.FirstOrDefault(b => b.Type == current?.Type && b.TagId == current.TagId) ?? books.FirstOrDefault();
            _lblBooksStatus.Text = $"{books.Count} Adressbuch/-buecher geladen.";
        }
        catch (Exception ex)
        {
            _lblBooksStatus.ForeColor = Color.Red;
            _lblBooksStatus.Text = "Fehler: " + ex.Message;
        }
        finally
        {
            _btnLoadBooks.Enabled = true;
        }
    }

    private void Save()
    {
        _profile.Name = _txtName.Text.Trim();
        _profile.Connection = ReadConnection();
        _profile.AddressBook = _cmbAddressBook.SelectedItem as RemoteAddressBook ?? new RemoteAddressBook();
        _profile.OutlookFolderPath = _txtOutlookFolder.Text.Trim();
        _profile.OutlookFolderName = _profile.OutlookFolderPath.Split('\\').LastOrDefault(p => p != "") ?? "Standard-Kontaktordner";
        _profile.SyncDirection = (SyncDirection)_cmbDirection.SelectedIndex;

        if (_isNew)
        {
            _profile.Id = _profileManager.GenerateId();
            _profileManager.AddProfile(_profile);
        }
        else
        {
            _profileManager.UpdateProfile(_profile);
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}

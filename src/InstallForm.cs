/*
 * Runs a frameless setup window that puts a launcher archive on disk, either copied from a
 * resource inside the running assembly or downloaded, and unpacks it into a chosen folder. It then
 * creates the game and image-cache folders, writes launcher settings under a current-user registry
 * key and optionally creates shortcuts. The constructor builds the layout. Load reads
 * bootstrap-config.json into _config, checks that some payload source exists and proposes a
 * default path. The install button then runs InstallAsync through a fixed series of stages
 * recorded in _installStage, which its error handler reads to choose the diagnostic path and to
 * recognise a download timeout.
 */
using Zenrivex.Diagnostics;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelvoTia;

/// <summary>
/// Мастер установки лаунчера: встроенный zip в рантайме, путь установки C:\Games\…, параметры в реестре.
/// </summary>
internal sealed partial class InstallForm : Form
{
    /// <summary>
    /// Shown until Load replaces it with SetupDescription from the config, when that is not blank.
    /// </summary>
    private const string DefaultDescription = "Выберите папку для установки игрового центра и папки игры.";
    /// <summary>
    /// The same resource name is used both to detect the payload and to copy it out, so both paths
    /// agree on whether an embedded archive exists.
    /// </summary>
    private const string EmbeddedZipResourceName = "launcher.payload.zip";
    /// <summary>
    /// Sizes in 96-DPI pixels; PathRowHeight is also reused as the compact top bar and button
    /// height in FitToWorkingArea.
    /// </summary>
    private const int PathBrowseButtonWidth = 84;
    private const int PathRowHeight = 36;
    /// <summary>
    /// Stays null until Load runs; InstallAsync returns immediately while it is null.
    /// </summary>
    private BootstrapConfig? _config;
    /// <summary>
    /// Set once in Load. It decides between copying the resource and downloading launcher_zip_url,
    /// and whether the SHA-256 check runs.
    /// </summary>
    private bool _hasEmbeddedPayload;

    /// <summary>
    /// Relative to HKEY_CURRENT_USER, so settings are per user and need no elevation.
    /// </summary>
    private const string RegistrySettingsSubKey = @"Software\ZenrivexLauncher";
    /// <summary>
    /// Two candidate log file paths are given: one under local application data and one under the
    /// temp folder.
    /// </summary>
    private readonly DiagnosticLog _setupLog = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenrivexLauncher",
            "logs", "setup.log"),
        Path.Combine(Path.GetTempPath(), "ZenrivexLauncher", "logs", "setup.log"));
    /// <summary>
    /// Name of the current install phase. The catch block in InstallAsync compares it against the
    /// exact same literals, so any renamed stage must be renamed in both places.
    /// </summary>
    private string _installStage = "Инициализация";

    private readonly Panel _shell = new();
    private readonly TableLayoutPanel _layout = new();
    private readonly Panel _bottomPanel = new();
    private readonly TableLayoutPanel _headerPanel = new();
    private readonly Label _title = new();
    private readonly Label _desc = new();
    private readonly CloseGlyphButton _btnClose = new();
    private readonly Label _sectionLabel = new();
    private readonly TableLayoutPanel _pathHost = new();
    private readonly RoundedFieldPanel _pathRow = new();
    private readonly SetupPathTextBox _pathBox = new();
    private readonly SetupButton _browseBtn = new();
    private readonly HubAccentCheckBox _desktopShortcut = new();
    private readonly HubAccentCheckBox _startMenuShortcut = new();
    private readonly HubAccentProgress _progress = new();
    private readonly Label _status = new();
    private readonly Label _footer = new();
    private readonly Panel _topBar = new();
    private readonly Label _brand = new();
    private readonly Panel _contentCard = new();
    private readonly SetupButton _installBtn = new();

    public InstallForm()
    {
        // Layout is suspended on the form and on every container so the many property changes
        // below do not each trigger a layout pass; the matching resumes run at the end of the
        // constructor.
        SuspendLayout();
        foreach (Control control in new Control[]
        {
            _shell, _topBar, _bottomPanel, _contentCard, _layout, _headerPanel,
            _pathHost, _pathRow
        })
            control.SuspendLayout();

        Text = "Установка — Zenrivex";
        ClientSize = new Size(560, 420);
        MinimumSize = new Size(520, 380);
        StartPosition = FormStartPosition.CenterScreen;
        // With no system frame, the close glyph and the mouse-down handlers on the header areas
        // stand in for the normal caption.
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
        BackColor = SetupTheme.BgDeep;
        Padding = new Padding(0);

        try
        {
            // The icon is taken from the executable file; if this fails for any reason, the
            // default form icon stays.
            var exePath = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(exePath))
            {
                Icon = Icon.ExtractAssociatedIcon(exePath);
            }
        }
        catch
        {
            // ignore
        }

        UiHelpers.EnableDoubleBuffering(this);

        _shell.Dock = DockStyle.Fill;
        _shell.BackColor = SetupTheme.BgDeep;
        _shell.Padding = new Padding(0);

        _topBar.Dock = DockStyle.Top;
        _topBar.Height = 52;
        _topBar.BackColor = SetupTheme.BgDeep;
        _topBar.Padding = new Padding(22, 0, 12, 0);
        _topBar.MouseDown += Drag_OnMouseDown;

        _brand.Dock = DockStyle.Fill;
        _brand.Text = "Zenrivex";
        _brand.ForeColor = SetupTheme.TextPrimary;
        _brand.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Point);
        _brand.TextAlign = ContentAlignment.MiddleLeft;
        _brand.BackColor = SetupTheme.BgDeep;
        _brand.MouseDown += Drag_OnMouseDown;

        _btnClose.Dock = DockStyle.Right;
        _btnClose.BackColor = SetupTheme.BgDeep;
        _btnClose.TabStop = false;
        // Closing is not blocked here, even while an install is in progress.
        _btnClose.Click += (_, __) => Close();

        _topBar.Controls.Add(_btnClose);
        _topBar.Controls.Add(_brand);

        _bottomPanel.Dock = DockStyle.Bottom;
        _bottomPanel.Height = 112;
        _bottomPanel.BackColor = SetupTheme.BgDeep;
        _bottomPanel.Padding = new Padding(24, 0, 24, 22);

        _footer.Dock = DockStyle.Top;
        _footer.Height = 20;
        _footer.TextAlign = ContentAlignment.MiddleLeft;
        _footer.ForeColor = SetupTheme.TextMuted;
        _footer.BackColor = SetupTheme.BgDeep;
        _footer.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        _footer.Text = "Игровой центр · portal.example";
        _footer.AutoEllipsis = true;

        _status.Dock = DockStyle.Top;
        _status.Height = 18;
        _status.Text = "";
        _status.ForeColor = SetupTheme.TextSecondary;
        _status.BackColor = SetupTheme.BgDeep;
        _status.AutoEllipsis = true;
        _status.Visible = false;

        _progress.Dock = DockStyle.Top;
        _progress.Height = 4;
        _progress.Margin = new Padding(0, 4, 0, 8);
        _progress.Maximum = 100;
        _progress.Value = 0;
        _progress.Visible = false;

        _installBtn.Dock = DockStyle.Bottom;
        _installBtn.Height = 42;
        _installBtn.Text = "Установить";
        _installBtn.Cursor = Cursors.Hand;
        UiHelpers.StyleHubPrimaryButton(_installBtn, 6);
        // ConfigureAwait(true) keeps InstallAsync on the UI thread after each await, which it
        // needs because it updates the progress bar, labels and dialogs directly.
        _installBtn.Click += async (_, __) => await InstallAsync().ConfigureAwait(true);

        _bottomPanel.Controls.Add(_installBtn);
        _bottomPanel.Controls.Add(_progress);
        _bottomPanel.Controls.Add(_status);
        _bottomPanel.Controls.Add(_footer);

        _contentCard.Dock = DockStyle.Fill;
        _contentCard.AutoScroll = false;
        _contentCard.BackColor = SetupTheme.BgDeep;
        _contentCard.Padding = new Padding(24, 20, 24, 8);

        _layout.Dock = DockStyle.Top;
        _layout.AutoSize = true;
        _layout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _layout.ColumnCount = 1;
        // Five auto-sized rows hold, in order: header, section label, path row, and the two
        // shortcut checkbox rows.
        _layout.RowCount = 5;
        _layout.BackColor = SetupTheme.BgDeep;
        _layout.Padding = new Padding(0);

        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var i = 0; i < _layout.RowCount; i++)
            _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _headerPanel.Dock = DockStyle.Fill;
        _headerPanel.BackColor = SetupTheme.BgDeep;
        _headerPanel.AutoSize = true;
        _headerPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _headerPanel.ColumnCount = 1;
        _headerPanel.RowCount = 2;
        _headerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _headerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _headerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _headerPanel.Margin = new Padding(0, 0, 0, 20);
        _headerPanel.MouseDown += Drag_OnMouseDown;

        _title.Dock = DockStyle.Fill;
        _title.AutoSize = true;
        _title.Margin = new Padding(0, 0, 0, 8);
        _title.Text = "Установка игрового центра";
        _title.ForeColor = SetupTheme.TextPrimary;
        _title.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Point);
        _title.TextAlign = ContentAlignment.MiddleLeft;
        _title.BackColor = SetupTheme.BgDeep;
        _title.MouseDown += Drag_OnMouseDown;

        _desc.Dock = DockStyle.Fill;
        _desc.AutoSize = true;
        _desc.Text = DefaultDescription;
        _desc.ForeColor = SetupTheme.TextSecondary;
        _desc.Font = new Font("Segoe UI", 9.25F, FontStyle.Regular, GraphicsUnit.Point);
        _desc.BackColor = SetupTheme.BgDeep;
        _desc.Margin = new Padding(0, 0, 0, 0);
        _desc.MouseDown += Drag_OnMouseDown;

        _headerPanel.Controls.Add(_title, 0, 0);
        _headerPanel.Controls.Add(_desc, 0, 1);

        _sectionLabel.Dock = DockStyle.Fill;
        _sectionLabel.AutoSize = true;
        _sectionLabel.Margin = new Padding(0, 0, 0, 6);
        _sectionLabel.Text = "Папка установки";
        _sectionLabel.ForeColor = SetupTheme.TextMuted;
        _sectionLabel.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        _sectionLabel.TextAlign = ContentAlignment.BottomLeft;
        _sectionLabel.BackColor = SetupTheme.BgDeep;

        _pathHost.Dock = DockStyle.Fill;
        _pathHost.BackColor = SetupTheme.BgDeep;
        _pathHost.MinimumSize = new Size(0, PathRowHeight);
        _pathHost.AutoSize = false;
        _pathHost.Height = PathRowHeight;
        _pathHost.ColumnCount = 2;
        _pathHost.RowCount = 1;
        _pathHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The second column is the browse button width plus 10, which is the button's left margin,
        // so the 84-pixel button fits exactly.
        _pathHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, PathBrowseButtonWidth + 10));
        _pathHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _pathHost.Margin = new Padding(0, 0, 0, 14);

        _pathRow.Dock = DockStyle.Fill;
        _pathRow.Height = PathRowHeight;
        _pathRow.MinimumSize = new Size(0, PathRowHeight);
        _pathRow.Margin = new Padding(0);
        _pathRow.Padding = new Padding(10, 8, 10, 6);

        _pathBox.Dock = DockStyle.Fill;
        _pathBox.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);

        _pathRow.Controls.Add(_pathBox);

        _browseBtn.Dock = DockStyle.Fill;
        _browseBtn.AutoSize = false;
        _browseBtn.MinimumSize = new Size(PathBrowseButtonWidth, PathRowHeight);
        _browseBtn.Margin = new Padding(10, 0, 0, 0);
        _browseBtn.Size = new Size(PathBrowseButtonWidth, PathRowHeight);
        _browseBtn.Text = "Обзор";
        _browseBtn.Cursor = Cursors.Hand;
        UiHelpers.StyleHubSecondaryButton(_browseBtn, 6);
        _browseBtn.Click += BrowseBtn_OnClick;

        _pathHost.Controls.Add(_pathRow, 0, 0);
        _pathHost.Controls.Add(_browseBtn, 1, 0);

        _desktopShortcut.Text = "Ярлык на рабочем столе";
        // Both shortcuts are on by default; InstallAsync reads these flags only after extraction
        // succeeds.
        _desktopShortcut.Checked = true;
        _startMenuShortcut.Text = "Ярлык в меню Пуск";
        _startMenuShortcut.Checked = true;

        _layout.Controls.Add(_headerPanel, 0, 0);
        _layout.Controls.Add(_sectionLabel, 0, 1);
        _layout.Controls.Add(_pathHost, 0, 2);
        _layout.Controls.Add(CreateCheckboxRow(_desktopShortcut), 0, 3);
        _layout.Controls.Add(CreateCheckboxRow(_startMenuShortcut), 0, 4);
        _contentCard.Controls.Add(_layout);

        _shell.Controls.Add(_contentCard);
        _shell.Controls.Add(_bottomPanel);
        _shell.Controls.Add(_topBar);
        Controls.Add(_shell);
        // Pressing Enter anywhere in the form triggers the install button.
        AcceptButton = _installBtn;

        // Containers are resumed from innermost to outermost without performing layout; the single
        // ResumeLayout(true) on the form then lays everything out once.
        foreach (Control control in new Control[]
        {
            _pathRow, _pathHost, _headerPanel, _layout, _contentCard, _bottomPanel, _topBar, _shell
        })
            control.ResumeLayout(false);
        ResumeLayout(true);

        Load += InstallForm_OnLoad;
        // Shown fits the window to the screen first. Caret placement and focus are posted with
        // BeginInvoke so they run after the show sequence has finished, leaving the install button
        // focused.
        Shown += (_, __) =>
        {
            FitToWorkingArea();
            Region = null;
            BeginInvoke(new Action(() =>
            {
                _pathBox.PlaceCaretAtEndWithoutSelection();
                _installBtn.Focus();
            }));
        };
        DpiChanged += (_, __) =>
        {
            // Refitting is posted rather than done inline, so it runs after the DPI change has
            // been fully applied.
            BeginInvoke(new Action(FitToWorkingArea));
        };
    }

    /// <summary>
    /// The wrapper panel becomes the checkbox's Parent. FitToWorkingArea depends on this when it
    /// sets row margins through Parent!.
    /// </summary>
    private static Panel CreateCheckboxRow(HubAccentCheckBox box)
    {
        var row = new Panel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = SetupTheme.BgDeep,
            Margin = new Padding(0, 0, 0, 4)
        };
        box.Dock = DockStyle.Top;
        box.Margin = new Padding(0);
        row.Controls.Add(box);
        return row;
    }

    private void FitToWorkingArea() =>
        FitToWorkingArea(Screen.FromControl(this).WorkingArea, DeviceDpi);

    internal void FitToWorkingArea(Rectangle workingArea, int dpi)
    {
        // Scales a 96-DPI design value. At 144 DPI, 560 becomes 840, 420 becomes 630 and 12
        // becomes 18.
        int Pixels(int value) => (int)Math.Round(value * dpi / 96.0);

        var target = UiHelpers.FitWindow(workingArea, new Size(Pixels(560), Pixels(420)), Pixels(12));
        // Compact mode is chosen when the fitted height is below 400 design pixels; at 144 DPI
        // that means a target under 600 pixels tall.
        var compact = target.Height < Pixels(400);

        SuspendLayout();
        _topBar.Height = Pixels(compact ? PathRowHeight : 48);
        _bottomPanel.Height = Pixels(compact ? 92 : 112);
        _bottomPanel.Padding = new Padding(Pixels(compact ? 16 : 24), 0,
            Pixels(compact ? 16 : 24), Pixels(compact ? 12 : 22));
        _installBtn.Height = Pixels(compact ? PathRowHeight : 42);
        _footer.Height = Pixels(compact ? 16 : 20);
        _status.Height = Pixels(18);
        _contentCard.Padding = new Padding(
            Pixels(compact ? 16 : 24), Pixels(compact ? 8 : 16),
            Pixels(compact ? 16 : 24), Pixels(compact ? 4 : 8));
        _headerPanel.Margin = new Padding(0, 0, 0, Pixels(compact ? 8 : 16));
        _title.Margin = new Padding(0, 0, 0, Pixels(compact ? 4 : 8));
        _sectionLabel.Margin = new Padding(0, 0, 0, Pixels(compact ? 4 : 6));
        _pathHost.Margin = new Padding(0, 0, 0, Pixels(compact ? 6 : 12));
        _desktopShortcut.Parent!.Margin = new Padding(0, 0, 0, Pixels(compact ? 0 : 4));
        _startMenuShortcut.Parent!.Margin = new Padding(0, 0, 0, Pixels(compact ? 0 : 4));
        // Limits are cleared before Bounds is set, so the 520×380 minimum from the constructor
        // cannot enlarge the fitted rectangle.
        MinimumSize = Size.Empty;
        MaximumSize = Size.Empty;
        Bounds = target;
        ResumeLayout(true);
        // Forces the table to lay out again after the margins of its rows have changed.
        _layout.PerformLayout();
    }

    private void Drag_OnMouseDown(object? sender, MouseEventArgs e)
    {
        // Only the left button reacts. Capture is released and a message is sent to the form's own
        // handle. The handler is attached to the top bar, brand label, header panel, title and
        // description.
        if (e.Button != MouseButtons.Left) return;
        SetupNative.ReleaseCapture();
        SetupNative.SendMessage(Handle, 0xA1, 2, 0);
    }

    private void InstallForm_OnLoad(object? sender, EventArgs e)
    {
        // The config is looked for next to the executable, not in the current working directory.
        var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bootstrap-config.json");

        try
        {
            // A null result from Load also falls back to the built-in installer defaults.
            _config = BootstrapConfig.Load(configPath) ?? BootstrapConfig.EmbeddedInstallerDefaults();
        }
        catch (Exception ex)
        {
            _config = BootstrapConfig.EmbeddedInstallerDefaults();
            // The warning is shown only when the file exists but could not be read. A missing file
            // silently uses the defaults.
            if (File.Exists(configPath))
                SetupMessageDialog.ShowOk(this, "Внимание",
                    "bootstrap-config.json не удалось прочитать, используются значения по умолчанию.\r\n\r\n" + ex.Message,
                    SetupMessageKind.Warning);
        }

        _hasEmbeddedPayload = HasEmbeddedZipResource();
        // With no embedded archive and no download URL, nothing can be installed. The button is
        // disabled and the method returns before filling in the description, button text or
        // default path.
        if (!_hasEmbeddedPayload && string.IsNullOrWhiteSpace(_config.LauncherZipUrl))
        {
            SetupMessageDialog.ShowOk(this, "Ошибка",
                "Нет встроенного архива лаунчера и не задан launcher_zip_url.\r\n" +
                "Соберите Embedded\\launcher.zip (Build-Installer.ps1) и пересоберите проект.",
                SetupMessageKind.Error);
            _installBtn.Enabled = false;
            return;
        }

        if (!string.IsNullOrWhiteSpace(_config.SetupDescription))
            _desc.Text = _config.SetupDescription.Replace("\\n", Environment.NewLine);

        _installBtn.Text = _hasEmbeddedPayload ? "Установить" : "Скачать и установить";

        // For example, a ProductFolderName of " MyGame " gives C:\Games\MyGame; a blank value
        // gives the built-in folder name under C:\Games.
        var productFolder = string.IsNullOrWhiteSpace(_config.ProductFolderName)
            ? "Zenrivex"
            : _config.ProductFolderName.Trim();
        _pathBox.Text = Path.Combine("C:\\Games", productFolder);
    }

    private void BrowseBtn_OnClick(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog();
        dialog.Description = "Выберите папку для игрового центра Zenrivex.";
        // The dialog starts at the typed folder only if it already exists; otherwise it opens in
        // the user's documents folder.
        dialog.SelectedPath = Directory.Exists(_pathBox.Text)
            ? _pathBox.Text
            : Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        if (dialog.ShowDialog(this) == DialogResult.OK)
            _pathBox.Text = dialog.SelectedPath;
    }

    private static bool HasEmbeddedZipResource()
    {
        // The stream is opened only to test that the resource is present, and is disposed at once.
        using var resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(EmbeddedZipResourceName);
        return resource != null;
    }

    private async Task InstallAsync()
    {
        // Repeats Load's check, because Enter or a click can reach this method even if Load found
        // no usable source.
        if (_config == null || (!_hasEmbeddedPayload && string.IsNullOrWhiteSpace(_config.LauncherZipUrl)))
            return;

        var destRoot = _pathBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(destRoot))
        {
            SetupMessageDialog.ShowOk(this, "Установка", "Выберите папку установки.",
                SetupMessageKind.Warning);
            return;
        }

        try
        {
            // GetFullPath makes a relative entry absolute. Any path it rejects is reported as
            // invalid before the UI goes busy.
            destRoot = Path.GetFullPath(destRoot);
        }
        catch
        {
            SetupMessageDialog.ShowOk(this, "Установка", "Некорректный путь.",
                SetupMessageKind.Warning);
            return;
        }

        // If an existing launcher is found, the user must confirm a reinstall. Declining returns
        // before any file or registry change.
        var existing = LauncherInstallDetector.FindExistingLauncherExe(_config);

        if (!string.IsNullOrEmpty(existing))
        {
            if (!SetupMessageDialog.AskYesNo(this, "Установка",
                    "На этом компьютере уже установлен игровой центр Zenrivex.\r\n\r\n" + existing + "\r\n\r\n" +
                    "Желаете установить ещё раз?"))
            {
                return;
            }
        }

        // From here the controls are locked; the finally block is what unlocks them on every
        // outcome.
        SetInstallUiBusy(true);
        _progress.Value = 0;
        _status.Text = _hasEmbeddedPayload ? "Подготовка…" : "Загрузка…";
        _status.ForeColor = SetupTheme.TextPrimary;

        // A GUID in N format gives a unique name. The writers open it with CreateNew, so an
        // existing file of that name would fail rather than be overwritten.
        var tempZip = Path.Combine(Path.GetTempPath(), "launcher-setup-" + Guid.NewGuid().ToString("N") + ".zip");

        try
        {
            WriteSetupLog($"Начало установки. destination={destRoot}; embedded={_hasEmbeddedPayload}; source={_config.LauncherZipUrl}");
            if (_hasEmbeddedPayload)
            {
                _installStage = "Чтение встроенного архива";
                await WriteEmbeddedZipToFileAsync(tempZip).ConfigureAwait(true);
                _progress.Value = 100;
            }
            else
            {
                _installStage = "Загрузка файлов лаунчера";
                // The URL and expected SHA-256 are validated before any request is made.
                var downloadUri = InstallerPayload.ValidateDownload(
                    _config.LauncherZipUrl, _config.LauncherZipSha256);

                // Redirects are not followed automatically. The four-hour timeout surfaces as a
                // cancellation, which the catch block turns into a TimeoutException.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var http = new HttpClient(handler);
                http.Timeout = TimeSpan.FromHours(4);
                using var resp = await InstallerPayload.GetDownloadResponseAsync(http, downloadUri)
                    .ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpFailureException(resp, _config.LauncherZipUrl);

                // ContentLength can be null when the server sends no length; in that case the bar
                // simply stays at 0 until the copy ends.
                var total = resp.Content.Headers.ContentLength;
                using var input = await resp.Content.ReadAsStreamAsync().ConfigureAwait(true);
                using var output = new FileStream(tempZip, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None);

                var buffer = new byte[128 * 1024];
                long read = 0;
                int n;
                while ((n = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(true)) > 0)
                {
                    await output.WriteAsync(buffer, 0, n).ConfigureAwait(true);
                    read += n;
                    // The percentage is capped at 99 until the stream ends. For example, 50 MB
                    // read out of 200 MB shows 25, and only the line after the loop sets 100.
                    if (total is > 0)
                        _progress.Value = (int)Math.Min(99, read * 100 / total.Value);
                }

                _progress.Value = 100;
            }

            // Only downloads are hashed; the embedded archive is taken as built. The comparison
            // ignores case and surrounding spaces in the configured value, since
            // ComputeSha256HexAsync returns lowercase hex.
            if (!_hasEmbeddedPayload)
            {
                _installStage = "Проверка контрольной суммы архива";
                _status.Text = "Проверка архива…";
                var localHash = await ComputeSha256HexAsync(tempZip).ConfigureAwait(true);
                if (!string.Equals(localHash, _config.LauncherZipSha256.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Хэш скачанного ZIP не совпадает с launcher_zip_sha256.");
                }
            }

            _installStage = "Распаковка файлов";
            _status.Text = "Распаковка…";
            // This runs before extraction, so no files are replaced while a launcher started from
            // inside the destination is running.
            EnsureLauncherIsClosed(destRoot);
            // Extract returns the launcher path it produced. A missing file at that path is
            // treated as an archive without the launcher.
            var launcherExe = InstallerPayload.Extract(tempZip, destRoot);
            if (!File.Exists(launcherExe))
                throw new FileNotFoundException("В архиве не найден SkyZenrivex.exe.");

            // The install root comes from the extracted executable's folder, not from destRoot, so
            // folders, registry values and shortcuts all follow wherever the archive actually
            // placed it.
            var installRoot = Path.GetDirectoryName(launcherExe)!;
            var relativeGame = string.IsNullOrWhiteSpace(_config.GameRootSubfolder)
                ? "Game\\Zenrivex"
                : _config.GameRootSubfolder.Trim();
            // The game folder is relative to the install root. If GameRootSubfolder is not set,
            // "Game\Zenrivex" is used.
            var gameRoot = InstallerPayload.GetDestinationPath(installRoot, relativeGame);
            var imageCache = Path.Combine(installRoot, "cache", "images");
            // Both target folders are checked for reparse points before they are created.
            InstallerPayload.EnsureNoReparsePoints(gameRoot);
            InstallerPayload.EnsureNoReparsePoints(imageCache);
            Directory.CreateDirectory(gameRoot);
            Directory.CreateDirectory(imageCache);

            _installStage = "Настройка лаунчера и ярлыков";
            _status.Text = "Настройка…";
            // Settings are written before shortcuts, so a shortcut failure still leaves GameRoot
            // recorded.
            PatchLauncherRegistryForGameRoot(gameRoot);

            if (_desktopShortcut.Checked)
                SetupShortcuts.CreateDesktopShortcut(launcherExe, installRoot);
            if (_startMenuShortcut.Checked)
                SetupShortcuts.CreateStartMenuShortcut(launcherExe, installRoot);

            _status.Text = "Готово.";
            WriteSetupLog($"Установка завершена. launcher={launcherExe}; game={gameRoot}");

            // A launch failure gets launch-specific context and is rethrown to the outer catch.
            // The error is shown and Close is skipped, so the form stays open.
            if (SetupMessageDialog.AskYesNo(this, "Установка", "Установка завершена. Запустить игровой центр сейчас?"))
            {
                _installStage = "Запуск установленного лаунчера";
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = launcherExe,
                        WorkingDirectory = installRoot,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    FailureDiagnostics.AddContext(ex, _installStage, launcherExe);
                    throw;
                }
            }

            // The form closes after a successful install, whether or not the launcher was started.
            Close();
        }
        catch (Exception ex)
        {
            // A cancellation during the download stage is the HttpClient timeout; it is wrapped so
            // the user sees a timeout message with the original exception kept as inner.
            if (ex is OperationCanceledException && _installStage == "Загрузка файлов лаунчера")
                ex = new TimeoutException("Сервер не завершил передачу архива за отведённое время.", ex);
            // The path attached to the error is the temporary archive for the three archive stages
            // and the destination folder for every later stage.
            FailureDiagnostics.AddContext(
                ex,
                _installStage,
                _installStage == "Чтение встроенного архива" || _installStage == "Загрузка файлов лаунчера" ||
                _installStage == "Проверка контрольной суммы архива" ? tempZip : destRoot);
            ex.Data["InstallDirectory"] = destRoot;
            ex.Data["TemporaryArchive"] = tempZip;
            _setupLog.Error(_installStage, ex);
            SetupMessageDialog.ShowOk(this, "Ошибка установки", BuildInstallErrorMessage(ex), SetupMessageKind.Error);
            _status.Text = "";
            _status.ForeColor = SetupTheme.TextMuted;
            _progress.Value = 0;
        }
        finally
        {
            // The temporary archive is deleted on success and failure alike. A failed delete is
            // logged but not shown, and does not prevent unlocking the UI.
            try
            {
                if (File.Exists(tempZip))
                    File.Delete(tempZip);
            }
            catch (Exception ex)
            {
                FailureDiagnostics.AddContext(ex, "Удаление временного архива", tempZip);
                _setupLog.Error("Очистка после установки", ex);
            }

            SetInstallUiBusy(false);
        }
    }

    private void WriteSetupLog(string message) => _setupLog.Write(message);

    /// <summary>
    /// The user message includes the setup log's file path, so the full details can be found there.
    /// </summary>
    private string BuildInstallErrorMessage(Exception ex) =>
        FailureDiagnostics.UserMessage("Установка игрового центра", ex, _setupLog.FilePath);

    private static void EnsureLauncherIsClosed(string destination)
    {
        // A trailing separator is stripped and then added back. For C:\Games\X the prefix is
        // C:\Games\X\, so a process in C:\Games\X2 does not match.
        var installRoot = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        var prefix = installRoot + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcessesByName("SkyZenrivex"))
        {
            using (process)
            {
                string? path;
                try
                {
                    // InvalidOperationException means the process has already exited and is
                    // skipped. A Win32Exception when reading the module stops the install, with
                    // the process ID attached.
                    path = process.MainModule?.FileName;
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    FailureDiagnostics.AddContext(ex, "Проверка запущенного лаунчера");
                    ex.Data["ProcessIds"] = process.Id;
                    throw;
                }

                if (path != null &&
                    Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Only a process whose executable lies under the destination counts; copies
                    // running from other folders are ignored.
                    throw new ApplicationRunningException("Лаунчер", path, new[] { process.Id });
                }
            }
        }
    }

    private void SetInstallUiBusy(bool busy)
    {
        // Every input is disabled while busy, so the path and shortcut choices cannot change
        // mid-install.
        _installBtn.Enabled = !busy;
        _browseBtn.Enabled = !busy;
        _pathBox.Enabled = !busy;
        _desktopShortcut.Enabled = !busy;
        _startMenuShortcut.Enabled = !busy;
        _progress.Visible = busy;
        _status.Visible = busy;
        // Going idle clears the status text, so a finished or failed run leaves no stale message.
        if (!busy)
            _status.Text = "";
    }

    private static Task<string> ComputeSha256HexAsync(string filePath) =>
        Task.Run(() =>
        {
            using var stream = File.OpenRead(filePath);
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(stream);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        });

    private static void PatchLauncherRegistryForGameRoot(string gameRoot)
    {
        // CreateSubKey opens the key or creates it. If it returns null, nothing is written and the
        // install carries on.
        using var key = Registry.CurrentUser.CreateSubKey(RegistrySettingsSubKey, writable: true);
        if (key == null) return;

        var manifestUrl = key.GetValue("ManifestUrl") as string;
        // The defaults below are written only when ManifestUrl is missing or blank, so settings
        // kept from an earlier install are not reset. GameRoot, by contrast, is overwritten on
        // every install.
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            key.SetValue("ManifestUrl", "https://game.portal.example/manifest.json", RegistryValueKind.String);
            key.SetValue("WebsiteUrl", "https://portal.example/", RegistryValueKind.String);
            key.SetValue("AccountUrl", "https://portal.example/cabinet", RegistryValueKind.String);
            key.SetValue("CommunityUrl", "https://vk.com/game-community", RegistryValueKind.String);
            key.SetValue("GameExecutable", "Zenrivex.exe", RegistryValueKind.String);
            key.SetValue("LocalManifestFile", @".launcher-state\local_state.json", RegistryValueKind.String);
            key.SetValue("GameProcessName", "Zenrivex", RegistryValueKind.String);
            key.SetValue("DownloadTimeoutSeconds", 900, RegistryValueKind.DWord);
            key.SetValue("DownloadMaxRetries", 3, RegistryValueKind.DWord);
            key.SetValue("InitialRetryDelaySeconds", 2, RegistryValueKind.DWord);
            key.SetValue("HashMismatchRetries", 1, RegistryValueKind.DWord);
            key.SetValue("ManifestPublicKeyXml", string.Empty, RegistryValueKind.String);
        }
        key.SetValue("GameRoot", gameRoot, RegistryValueKind.String);
    }

    private async Task WriteEmbeddedZipToFileAsync(string tempZipPath)
    {
        using var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedZipResourceName)
                          ?? throw new InvalidOperationException("Встроенный архив лаунчера недоступен.");
        using var output = new FileStream(tempZipPath, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 128 * 1024, useAsync: true);

        var buffer = new byte[128 * 1024];
        long total;
        try
        {
            // Reading Length can throw on streams that cannot report it; -1 then selects the copy
            // without progress updates.
            total = input.Length;
        }
        catch
        {
            total = -1;
        }

        if (total > 0)
        {
            long read = 0;
            int n;
            while ((n = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(true)) > 0)
            {
                await output.WriteAsync(buffer, 0, n).ConfigureAwait(true);
                read += n;
                // As with the download, progress is capped at 99 until the copy ends, and
                // InstallAsync then sets 100.
                _progress.Value = (int)Math.Min(99, read * 100 / total);
            }
        }
        else
        {
            int n;
            while ((n = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(true)) > 0)
                await output.WriteAsync(buffer, 0, n).ConfigureAwait(true);
        }
    }
}

/*
 * Edits BasemapSettings on a general tab and hosts the QMS search tab. Result starts as the
 * settings passed in and is replaced only when OK is clicked, so Cancel leaves the caller's
 * original object in Result. Whether the catalogue notice was accepted is tracked locally:
 * switching to the catalogue tab asks once, and OK carries the answer into the new settings.
 * QmsUrl is copied unchanged because the dialog has no field for it.
 */
using ZenroZo.Basemap.Core.Job;
using ZenroZo.Basemap.Core.Tiles;
using ZenroZo.Geo.Net;

namespace ZenroZo.Basemap.Ui;

/// <summary>Modal settings dialog: grid density, request timeout, cache location and the external catalogue.</summary>
internal sealed class SettingsDialog : Form
{
    public BasemapSettings Result { get; private set; }

    /// <summary>
    /// Starts from the saved flag, so a user who accepted earlier is not asked again; a new
    /// acceptance is saved only if the dialog ends with OK.
    /// </summary>
    private bool _noticeAccepted;
    private readonly NumericUpDown _nodes = new();
    private readonly NumericUpDown _timeout = new();
    private readonly TextBox _cacheRoot = new();
    private readonly Label _cacheSize = new();

    public SettingsDialog(BasemapSettings settings)
    {
        Result = settings;
        _noticeAccepted = settings.QmsNoticeAccepted;
        Text = "Настройки подложки";
        Icon = ZenroZo.Sdk.AldetixIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(500, 400);
        var tabGeneral = new TabPage("Общие") { UseVisualStyleBackColor = true };

        var nodesLabel = new Label { Text = "Узлов сетки пересчёта по стороне:", Left = 12, Top = 16, Width = 220 };
        _nodes.Left = 240; _nodes.Top = 14; _nodes.Width = 80;
        // Minimum and Maximum are set before Value because NumericUpDown throws
        // ArgumentOutOfRangeException for a value outside its range; a stored GridNodes outside
        // 4..256, or a TimeoutMs outside 1000..120000, fails here.
        _nodes.Minimum = 4; _nodes.Maximum = 256; _nodes.Value = settings.GridNodes;

        var timeoutLabel = new Label { Text = "Таймаут запроса, мс:", Left = 12, Top = 48, Width = 220 };
        _timeout.Left = 240; _timeout.Top = 46; _timeout.Width = 80;
        _timeout.Minimum = 1000; _timeout.Maximum = 120000; _timeout.Increment = 1000;
        _timeout.Value = settings.TimeoutMs;

        var cacheGroup = new GroupBox { Text = "Папка кэша тайлов", Left = 12, Top = 78, Width = 446, Height = 92 };
        _cacheRoot.Left = 10; _cacheRoot.Top = 24; _cacheRoot.Width = 350;
        _cacheRoot.BorderStyle = BorderStyle.FixedSingle;
        _cacheRoot.Text = settings.CacheRoot;
        var browse = new Button { Text = "...", Left = 366, Top = 22, Width = 60 };
        browse.Click += (_, _) =>
        {
            using var folder = new FolderBrowserDialog();
            if (folder.ShowDialog(this) == DialogResult.OK)
                _cacheRoot.Text = folder.SelectedPath;
        };
        _cacheSize.Left = 10; _cacheSize.Top = 58; _cacheSize.Width = 200;
        // The size is read once for the initial folder and refreshed only after Clear; typing or
        // browsing to another path does not update it.
        UpdateCacheSize();
        var clear = new Button { Text = "Очистить кэш", Left = 284, Top = 54, Width = 142 };
        clear.Click += (_, _) =>
        {
            // Clears whatever folder the text box shows right now, even before OK has saved that
            // path.
            new TileCache(_cacheRoot.Text).Clear();
            UpdateCacheSize();
        };
        cacheGroup.Controls.AddRange(new Control[] { _cacheRoot, browse, _cacheSize, clear });

        var hint = new Label
        {
            Left = 12, Top = 176, Width = 446, Height = 48,
            Text = "Каталог источников правится файлом " + SourceCatalog.DefaultUserPath
                 + ". Внешние источники добавляются на вкладке «Каталог QMS». "
                 + "Выбор источника и права на данные - зона ответственности пользователя.",
        };

        tabGeneral.Controls.AddRange(new Control[] { nodesLabel, _nodes, timeoutLabel, _timeout, cacheGroup, hint });

        // The catalogue tab gets the timeout from the incoming settings, not the value being
        // edited on the general tab.
        var qmsTab = new QmsSearchTab(settings.TimeoutMs);
        var tabs = new TabControl { Left = 8, Top = 8, Width = 484, Height = 320 };
        tabs.TabPages.Add(tabGeneral);
        tabs.TabPages.Add(qmsTab);

        // First visit to the external catalogue asks the NextGIS notice once.
        tabs.Selecting += (_, e) =>
        {
            // Cancelling Selecting keeps the general tab in view; after a refusal the notice is
            // shown again on the next attempt.
            if (ReferenceEquals(e.TabPage, qmsTab) && !_noticeAccepted)
            {
                if (QmsSearchTab.ConfirmNotice(this)) _noticeAccepted = true;
                else e.Cancel = true;
            }
        };

        var ok = new Button { Text = "ОК", Left = 312, Top = 344, Width = 85, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Отмена", Left = 403, Top = 344, Width = 85, DialogResult = DialogResult.Cancel };

        // Click runs before the button's DialogResult closes the form, so Result is already set
        // when ShowDialog returns OK.
        ok.Click += (_, _) => Result = new BasemapSettings
        {
            GridNodes = (int)_nodes.Value,
            TimeoutMs = (int)_timeout.Value,
            CacheRoot = _cacheRoot.Text,
            QmsNoticeAccepted = _noticeAccepted,
            QmsUrl = settings.QmsUrl,
        };

        Controls.AddRange(new Control[] { tabs, ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private void UpdateCacheSize()
    {
        var bytes = new TileCache(_cacheRoot.Text).TotalBytes();
        // Divides by 1048576, the number of bytes in a mebibyte: 5 242 880 bytes shows as 5.0, and
        // the decimal separator follows the current culture.
        _cacheSize.Text = "В кэше: " + (bytes / 1048576.0).ToString("F1") + " МБ";
    }
}

/*
 * Collects a tile source, a zoom and a geographic area for a new basemap in a fixed-size modal
 * form. Once SetArea supplies an area in _box, each change of source or zoom asks DownloadPlan
 * again for tile count and sizes. The build button is enabled only while that plan is not blocked.
 */
using System.Globalization;
using ZenroZo.Basemap.Core.Job;
using ZenroZo.Basemap.Core.Tiles;
using ZenroZo.Geo;

namespace ZenroZo.Basemap.Ui;

/// <summary>How the user wants to give the area: a window of two corners, or the extents of selected objects.</summary>
internal enum AreaRequest
{
    DrawBoundary,
    SelectObjects,
}

/// <summary>
/// Source, zoom and area of a new basemap. Run() returns Retry when the user asked to pick
/// the area in the drawing (see Request); the caller picks it, calls SetArea and runs the dialog again.
/// </summary>
internal sealed class BasemapDialog : Form
{
    private readonly ComboBox _source = new() { Name = "source", DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _zoom = new() { Name = "zoom", Minimum = 0, Maximum = 22 };
    private readonly NumericUpDown _margin = new() { Name = "margin", Minimum = 0, Maximum = 10000, DecimalPlaces = 1 };
    private readonly Label _area = new() { Text = "Область не задана." };
    private readonly Label _plan = new();
    /// <summary>
    /// Stays disabled until UpdatePlan finds an unblocked plan, so OK cannot close the form before
    /// an area exists.
    /// </summary>
    private readonly Button _ok = new() { Text = "Построить", DialogResult = DialogResult.OK, Enabled = false };
    /// <summary>
    /// Null until SetArea is called; it stays set across later Run calls on the same instance.
    /// </summary>
    private GeoBox? _box;

    public BasemapDialog(IList<TileSource> sources, BasemapSettings settings, int zoom)
    {
        Text = "Подложка";
        Icon = ZenroZo.Sdk.AldetixIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 250);

        var sourceLabel = new Label { Text = "Источник:", Left = 12, Top = 16, Width = 110 };
        _source.Left = 130; _source.Top = 12; _source.Width = 296;
        foreach (var source in sources)
            _source.Items.Add(source);
        // With no sources the list stays empty and SelectedSource is null.
        if (_source.Items.Count > 0)
            _source.SelectedIndex = 0;

        var zoomLabel = new Label { Text = "Зум:", Left = 12, Top = 48, Width = 110 };
        _zoom.Left = 130; _zoom.Top = 44; _zoom.Width = 70;
        // A start zoom of 25 shows as 22, and -1 shows as 0.
        _zoom.Value = Math.Max(_zoom.Minimum, Math.Min(_zoom.Maximum, zoom));

        var areaGroup = new GroupBox { Text = "Область", Left = 12, Top = 76, Width = 414, Height = 90 };
        var window = new Button { Text = "Окном <", Left = 10, Top = 22, Width = 120 };
        var objects = new Button { Text = "По объектам <", Left = 136, Top = 22, Width = 120 };
        var marginLabel = new Label { Text = "Отступ, м:", Left = 262, Top = 26, Width = 70 };
        _margin.Left = 334; _margin.Top = 22; _margin.Width = 70;
        _area.Left = 10; _area.Top = 56; _area.Width = 394; _area.Height = 28;
        // Setting DialogResult on a modal form closes it, so each pick button ends Run with Retry.
        window.Click += (_, _) => { Request = AreaRequest.DrawBoundary; DialogResult = DialogResult.Retry; };
        objects.Click += (_, _) => { Request = AreaRequest.SelectObjects; DialogResult = DialogResult.Retry; };
        areaGroup.Controls.AddRange(new Control[] { window, objects, marginLabel, _margin, _area });

        _plan.Left = 12; _plan.Top = 172; _plan.Width = 414; _plan.Height = 34;
        // Only source and zoom changes re-plan; the margin spinner is not wired to UpdatePlan.
        _source.SelectedIndexChanged += (_, _) => UpdatePlan();
        _zoom.ValueChanged += (_, _) => UpdatePlan();

        _ok.Left = 250; _ok.Top = 214; _ok.Width = 85;
        var cancel = new Button { Text = "Отмена", Left = 341, Top = 214, Width = 85, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[] { sourceLabel, _source, zoomLabel, _zoom, areaGroup, _plan, _ok, cancel });
        AcceptButton = _ok;
        CancelButton = cancel;
    }

    public AreaRequest Request { get; set; }

    /// <summary>
    /// The new keyword hides Control.Margin, which is a Padding, with the spinner's value in
    /// metres.
    /// </summary>
    public new double Margin => (double)_margin.Value;

    public TileSource SelectedSource => (TileSource)_source.SelectedItem;

    public int SelectedZoom => (int)_zoom.Value;

    public DialogResult Run() => Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(this);

    public void SetArea(GeoBox box, string description)
    {
        _box = box;
        // Coordinates are shown with five decimals and invariant dots, for example ":
        // 37.60000..37.70000 в.д., 55.70000..55.80000 с.ш.".
        _area.Text = description + string.Format(CultureInfo.InvariantCulture,
            ": {0:F5}..{1:F5} в.д., {2:F5}..{3:F5} с.ш.", box.MinLon, box.MaxLon, box.MinLat, box.MaxLat);
        UpdatePlan();
    }

    /// <summary>The download plan of the current choice: its size, or why it is refused.</summary>
    private void UpdatePlan()
    {
        // Without an area or a source there is nothing to plan, so the label and the button keep
        // their current state.
        if (_box == null || _source.SelectedItem == null)
            return;
        var plan = DownloadPlan.Create(_box, SelectedZoom, SelectedSource);
        // The size in MB is EstimatedBytes / 1048576 with one decimal, so 3145728 bytes shows as
        // 3.0.
        _plan.Text = plan.Blocked
            ? plan.BlockReason
            : "Тайлов: " + plan.TileCount + ", растр до " + plan.MosaicWidth + " x " + plan.MosaicHeight
              + " пикселей, загрузка до " + (plan.EstimatedBytes / 1048576.0).ToString("F1", CultureInfo.InvariantCulture) + " МБ.";
        _ok.Enabled = !plan.Blocked;
    }
}

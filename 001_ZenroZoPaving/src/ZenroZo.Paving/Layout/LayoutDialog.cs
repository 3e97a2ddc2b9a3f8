/*
 * Edits a working copy of a paving layout input in a modal form: the paver spec, the scheme, the
 * rotation, the joint width, the origin, the detail flag, and either a material order or a set of
 * colour sequences, with a drawn preview. The constructor copies the input, loads the catalog,
 * builds the controls and then fills them from the copy. Control events route edits into
 * UpdateSummary and preview repaints. The caller assigns the hook delegates after construction and
 * before the form is shown, because Load handlers read them. Confirm runs ApplySettings, which
 * validates, writes the values back into the copy, runs resultCallback and only then sets
 * DialogResult to close the form.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ZenroZo.Paving.Core.Catalog;
using ZenroZo.Paving.Core.Layout;
using Strings;

namespace App.PaverLayout;

/// <summary>
/// Layout settings window with a live preview.
/// </summary>
internal sealed class PaverLayoutDialog : Form
{
    /// <summary>
    /// Catalog entries in load order. Their indices match specCombo items, which lets FindIndex
    /// pick the initial selection.
    /// </summary>
    private readonly List<PaverSpec> specs;
    /// <summary>
    /// Working colour rows, each an array of colour names. EditSequences replaces them, a spec
    /// change clears them, and ApplySettings clones them per row when it writes them back.
    /// </summary>
    private List<string[]> sequences;
    /// <summary>
    /// Working custom pattern. When it is null or has no cells, scheme index 5 cannot be kept
    /// selected.
    /// </summary>
    private TilePattern? pattern;
    /// <summary>
    /// Scheme index restored when the pattern editor is cancelled after index 5 was chosen.
    /// </summary>
    private int lastSchemeIndex;
    /// <summary>
    /// Angle and radians captured at construction. ApplySettings compares against them so that an
    /// untouched angle keeps the exact stored radians and does not go through a decimal-degree
    /// round trip.
    /// </summary>
    private decimal initialAngle;
    private double initialRotation;
    /// <summary>
    /// Radian value from the last ReadAngle call, used as given. The angle ValueChanged handler
    /// clears it, so any edit afterwards falls back to the typed degrees.
    /// </summary>
    private double? pickedRotation;
    /// <summary>
    /// Copy of the caller's input. Cancelling leaves the caller's object untouched, and a confirmed
    /// dialog leaves the applied values here.
    /// </summary>
    private readonly LayoutInput input;
    public LayoutInput GetInput() => input;

    /// <summary>Optional hooks that pick the origin, read an angle and supply a pattern outline
    /// (null when unavailable).</summary>
    public Func<Vector2?>? gapProvider;
    public Func<double?>? readAngleSource;
    public Func<double?>? readSecondAngleSource;
    /// <summary>
    /// Receives the open SettingsDialog as its argument when that dialog asks for a pattern (see
    /// OnSettingsClicked).
    /// </summary>
    public Func<Form, Polyline2?>? patternFormFactory;

    /// <summary>Called with the finished layout settings when the dialog is confirmed.</summary>
    public Action<LayoutInput>? resultCallback;

    private readonly ComboBox specCombo = new();
    private readonly ComboBox schemeCombo = new();
    private readonly NumericUpDown angleInput = new();
    private readonly NumericUpDown jointInput = new();
    private readonly TextBox originXBox = new();
    private readonly TextBox originYBox = new();
    /// <summary>
    /// Its visibility is decided in a Load handler, once gapProvider and the mode are known.
    /// </summary>
    private readonly Button pickOriginButton = ButtonFactory.Create(StringTable.Text125(), ModuleKind.Second, 90, 26);
    private readonly ListBox materialList = new();
    private readonly ComboBox materialCombo = new();
    private readonly CheckBox detailedCheck = new();
    private readonly RadioButton orderRadio = new();
    private readonly RadioButton sequenceRadio = new();
    private readonly PictureBox preview = new();
    private readonly Label summaryLabel = new();

    public PaverLayoutDialog(LayoutInput input)
    {
        // Each material sequence row array is cloned, so the dialog's rows share no arrays with
        // the caller's input.
        this.input = input.Copy();
        specs = PavingCatalog.Load();
        sequences = new List<string[]>();
        foreach (var g in input.MaterialSequences) sequences.Add((string[])g.Clone());
        pattern = input.Pattern?.Clone();

        Text = StringTable.Text126();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font(StringTable.Text030(), 9f);
        FormDefaults.Apply(this);
        // Set after FormDefaults.Apply, so this size is the one kept if Apply also sets a size.
        ClientSize = new Size(420, 644);

        // ---------------- bottom bar ----------------
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        var bottomLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(220, 220, 220) };
        // OK has no DialogResult of its own. The form closes only when ApplySettings sets
        // DialogResult at its end, so a failed check keeps it open.
        var ok = ButtonFactory.Create(StringTable.Text032(), ModuleKind.None, 80, 28); ok.Location = new Point(240, 8);
        ok.Click += delegate { Confirm(); };
        var cancel = ButtonFactory.Create(StringTable.Text098(), ModuleKind.Second, 80, 28); cancel.Location = new Point(328, 8);
        // Cancel closes with Cancel and never calls ApplySettings, so the copy is left as it was
        // constructed.
        cancel.DialogResult = DialogResult.Cancel;
        bottom.Controls.Add(bottomLine); bottom.Controls.Add(ok); bottom.Controls.Add(cancel);
        // The extra settings button and the alternative title exist only when Mode is not None.
        // The title text depends on whether Mode is First.
        if (GetInput().Mode != PanelMode.None)
        {
            Text = GetInput().Mode == PanelMode.First ? StringTable.Text128() : StringTable.Text127();
            var paving = ButtonFactory.Create(StringTable.Text129(), ModuleKind.Second, 155, 28); paving.Location = new Point(10, 8);
            paving.Click += OnSettingsClicked;
            bottom.Controls.Add(paving);
        }
        AcceptButton = ok;
        CancelButton = cancel;

        // ---------------- basic layout group ----------------
        var grpBasic = new GroupBox { Text = StringTable.Text130(), Location = new Point(10, 10), Size = new Size(400, 208), Font = new Font(StringTable.Text030(), 9f) };
        var lblSpec = new Label { Text = StringTable.Text131(), Location = new Point(10, 27), AutoSize = true };
        specCombo.SetBounds(130, 24, 258, 24);
        specCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (var spec in specs) specCombo.Items.Add(spec);
        // Also fires from the SelectedIndex assignment near the end of the constructor, so
        // OnSpecChanged fills the colour combo and may seed the joint width during construction.
        specCombo.SelectedIndexChanged += delegate { OnSpecChanged(); };
        var lblScheme = new Label { Text = StringTable.Text132(), Location = new Point(10, 57), AutoSize = true };
        schemeCombo.SetBounds(130, 54, 218, 24);
        schemeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        // Entry order must line up with LayoutScheme values, because the index is cast to and from
        // the enum. Index 5 is the entry that draws and validates the custom pattern.
        schemeCombo.Items.AddRange(new object[] { StringTable.Text133(), StringTable.Text134(), StringTable.Text135(), StringTable.Text136(), StringTable.Text137(), StringTable.Text138() });
        // Fires during construction when the stored scheme is assigned. If that is index 5 with no
        // pattern, the pattern editor opens before the form is shown, and a cancel falls back to
        // index 0.
        schemeCombo.SelectedIndexChanged += delegate { OnSchemeChanged(); };
        var btnCustom = ButtonFactory.Create(StringTable.Text139(), ModuleKind.Second, 36, 26);
        btnCustom.Location = new Point(352, 53);
        btnCustom.Click += delegate { EditPattern(); };
        var lblAngle = new Label { Text = StringTable.Text140(), Location = new Point(10, 87), AutoSize = true };
        angleInput.SetBounds(130, 84, 100, 24);
        // Assigning a value outside ±360 throws, which is why the constructor clamps the stored
        // angle and ReadAngle normalises degrees before assigning.
        angleInput.Minimum = -360; angleInput.Maximum = 360; angleInput.DecimalPlaces = 4;
        // A typed change makes any picked radian value obsolete, so the typed degrees drive
        // ApplySettings.
        angleInput.ValueChanged += delegate { pickedRotation = null; preview.Invalidate(); };
        if (GetInput().Mode == PanelMode.Second) lblAngle.Text = StringTable.Text141();
        var btnPickA = ButtonFactory.Create(StringTable.Text142(), ModuleKind.Second, 76, 26);
        btnPickA.Location = new Point(236, 83);
        btnPickA.Click += delegate { ReadAngle(readAngleSource); };
        var btnRead = ButtonFactory.Create(StringTable.Text143(), ModuleKind.Second, 76, 26);
        btnRead.Location = new Point(314, 83);
        btnRead.Click += delegate { ReadAngle(readSecondAngleSource); };
        // These hooks are read when the form loads, not here, so they can be assigned after
        // construction.
        Load += delegate
        {
            btnPickA.Enabled = readAngleSource != null;
            btnRead.Enabled = readSecondAngleSource != null;
        };
        // In Second mode the angle steps by 90 and the origin is read-only, matching the
        // ApplySettings check that rejects non-multiples of 90 and scheme indices above 2.
        if (GetInput().Mode == PanelMode.Second)
        {
            btnPickA.Visible = false; btnRead.Visible = false;
            angleInput.Increment = 90;
            grpBasic.Controls.Add(new Label { Text = StringTable.Text144(), Location = new Point(236, 87), AutoSize = true });
            originXBox.ReadOnly = true; originYBox.ReadOnly = true;
        }
        var lblJoint = new Label { Text = StringTable.Text145(), Location = new Point(10, 117), AutoSize = true };
        jointInput.SetBounds(130, 114, 100, 24);
        // Joint width in the same unit as the spec's millimetre sizes. Every use divides it by
        // 1000 before mixing it with metre values.
        jointInput.Minimum = 0; jointInput.Maximum = 100; jointInput.DecimalPlaces = 1;
        detailedCheck.Text = StringTable.Text146();
        detailedCheck.SetBounds(10, 144, 385, 22);
        var lblAdjacent = new Label { Text = StringTable.Text147(), Location = new Point(10, 177), AutoSize = true };
        originXBox.SetBounds(130, 174, 80, 24);
        originYBox.SetBounds(215, 174, 80, 24);
        pickOriginButton.Location = new Point(300, 173);
        pickOriginButton.Click += delegate { PickOrigin(); };
        // Origin picking is offered only when a provider exists and the mode is not Second.
        Load += delegate { pickOriginButton.Visible = gapProvider != null && !(GetInput().Mode == PanelMode.Second); };
        grpBasic.Controls.AddRange(new Control[] { lblSpec, specCombo, lblScheme, schemeCombo, btnCustom, lblAngle, angleInput,
            lblJoint, jointInput, detailedCheck, lblAdjacent, originXBox, originYBox, pickOriginButton, btnPickA, btnRead });

        // ---------------- pattern custom group ----------------
        var grpPattern = new GroupBox { Text = StringTable.Text148(), Location = new Point(10, 226), Size = new Size(400, 358), Font = new Font(StringTable.Text030(), 9f) };
        orderRadio.Text = StringTable.Text149();
        orderRadio.SetBounds(10, 22, 105, 20);
        // Toggling one radio raises CheckedChanged on both, so the summary text follows whichever
        // mode ends up checked.
        orderRadio.CheckedChanged += delegate { UpdateSummary(); };
        sequenceRadio.Text = StringTable.Text150();
        sequenceRadio.SetBounds(120, 22, 270, 20);
        sequenceRadio.CheckedChanged += delegate { UpdateSummary(); };
        materialList.SetBounds(10, 46, 230, 108);
        materialList.DrawMode = DrawMode.OwnerDrawFixed;
        materialList.ItemHeight = 20;
        materialList.DrawItem += OnDrawMaterialItem;
        materialCombo.SetBounds(250, 46, 140, 24);
        materialCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        var btnAdd = CreateSideButton(StringTable.Text100(), 76);
        // Adds the selected colour name and switches to order mode, so an edited list is what
        // takes effect.
        btnAdd.Click += delegate
        {
            if (materialCombo.SelectedItem == null) return;
            materialList.Items.Add(materialCombo.SelectedItem.ToString());
            orderRadio.Checked = true; UpdateSummary();
        };
        var btnDel = CreateSideButton(StringTable.Text069(), 108);
        btnDel.Click += delegate
        {
            // Nothing is selected, so there is nothing to delete.
            if (materialList.SelectedIndex < 0) return;
            materialList.Items.RemoveAt(materialList.SelectedIndex);
            orderRadio.Checked = true; UpdateSummary();
        };
        var btnUp = ButtonFactory.Create(StringTable.Text118(), ModuleKind.Second, 67, 28);
        btnUp.Location = new Point(250, 140);
        btnUp.Click += delegate { MoveMaterial(-1); };
        var btnDown = ButtonFactory.Create(StringTable.Text119(), ModuleKind.Second, 67, 28);
        btnDown.Location = new Point(323, 140);
        btnDown.Click += delegate { MoveMaterial(1); };
        var btnDesigner = ButtonFactory.Create(StringTable.Text151(), ModuleKind.First, 140, 28);
        btnDesigner.Location = new Point(250, 172);
        btnDesigner.Click += delegate { EditSequences(); };
        summaryLabel.SetBounds(10, 204, 380, 18);
        summaryLabel.AutoSize = false;
        preview.SetBounds(10, 224, 380, 120);
        preview.BorderStyle = BorderStyle.FixedSingle;
        preview.BackColor = Color.White;
        preview.Paint += OnPreviewPaint;
        grpPattern.Controls.AddRange(new Control[] { orderRadio, sequenceRadio, materialList, materialCombo, btnAdd, btnDel, btnUp, btnDown, btnDesigner, summaryLabel, preview });

        Controls.Add(grpBasic);
        Controls.Add(grpPattern);
        Controls.Add(bottom);

        // Selects the spec whose name matches the stored one. Otherwise it selects the first spec,
        // or nothing for an empty catalog. A fallback spec with a different name makes
        // OnSpecChanged reset the sequences before the radio choice below reads them.
        int row = specs.FindIndex(delegate(PaverSpec s) { return s.Name == GetInput().Name; });
        specCombo.SelectedIndex = row >= 0 ? row : specs.Count > 0 ? 0 : -1;
        // Assumes the stored scheme's numeric value is a valid combo index from 0 to 5.
        schemeCombo.SelectedIndex = (int)GetInput().Scheme;
        // Radians to degrees, clamped because NumericUpDown throws outside its range. For example,
        // a rotation of π/2 shows as 90.
        angleInput.Value = (decimal)Math.Max(-360, Math.Min(360, GetInput().Rotation * 180.0 / Math.PI));
        // Captured after assignment so that the comparison in ApplySettings sees the value the
        // control actually holds.
        initialAngle = angleInput.Value; initialRotation = GetInput().Rotation;
        // Stored metres become millimetres, so 0.003 gives 3.0, clamped to 0–100. A stored zero
        // keeps any default that OnSpecChanged already put in.
        if (GetInput().JointWidth > 0) jointInput.Value = (decimal)Math.Max(0, Math.Min(100, GetInput().JointWidth * 1000));
        // Written with the invariant culture, so TryParseCoordinate reads back the same number.
        originXBox.Text = GetInput().Origin.X.ToString(StringTable.Text152(), CultureInfo.InvariantCulture);
        originYBox.Text = GetInput().Origin.Y.ToString(StringTable.Text152(), CultureInfo.InvariantCulture);
        detailedCheck.Checked = GetInput().IsDetailed;
        foreach (var it in GetInput().FallbackMaterials) materialList.Items.Add(it);
        // Recorded after the scheme assignment, so a later cancel in the pattern editor returns to
        // the stored scheme.
        lastSchemeIndex = schemeCombo.SelectedIndex;
        // Starts in sequence mode only when rows exist. Otherwise the material order list is
        // active.
        if (sequences.Count > 0) sequenceRadio.Checked = true; else orderRadio.Checked = true;
        UpdateSummary();
    }

    // ------------------------------------------------------------------
    // Custom layout designer
    // ------------------------------------------------------------------
    private void OnSchemeChanged()
    {
        // Index 5 needs a pattern. Without one the editor opens, and a cancel restores the
        // previous index, which re-enters this handler with that index.
        if (schemeCombo.SelectedIndex == 5 && (pattern == null || pattern.Cells.Count == 0))
        {
            if (!EditPattern()) { schemeCombo.SelectedIndex = lastSchemeIndex; return; }
        }
        lastSchemeIndex = schemeCombo.SelectedIndex;
        preview.Invalidate();
    }

    /// <summary>
    /// Returns true only when the editor is confirmed with a result. The initial row count is how
    /// many paver widths, joint included, fit in one length.
    /// </summary>
    private bool EditPattern()
    {
        var spec = specCombo.SelectedItem as PaverSpec;
        if (spec == null)
        {
            MessageBox.Show(this, StringTable.Text153(), StringTable.Text048(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        double j = (double)jointInput.Value / 1000.0;
        double pw = spec.WidthMm / 1000.0 + j;
        double pl = spec.LengthMm / 1000.0 + j;
        // For example, a 200×100 paver with a 2 mm joint gives 0.202 / 0.102 ≈ 1.98, which rounds
        // to 2. The 1e-9 floor keeps a zero width from dividing by zero.
        int defaultRows = Math.Max(1, (int)Math.Round(pl / Math.Max(pw, 1e-9)));
        using var dlg = new PatternEditorForm(defaultRows, pattern);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.GetResult() == null) return false;
        pattern = dlg.GetResult();
        // When the editor is opened from the button, this selects index 5. The handler then finds
        // a non-empty pattern and accepts the change instead of reopening the editor.
        if (schemeCombo.SelectedIndex != 5) schemeCombo.SelectedIndex = 5;
        preview.Invalidate();
        return true;
    }

    // ------------------------------------------------------------------
    // Colour pattern sequence
    // ------------------------------------------------------------------
    private void EditSequences()
    {
        var spec = specCombo.SelectedItem as PaverSpec;
        if (spec == null || spec.Colors.Count == 0)
        {
            MessageBox.Show(this, StringTable.Text154(), StringTable.Text048(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The grid editor receives the spec's colours as materials and the current rows.
        using var dlg = new PatternGridForm(spec.Colors.Select(delegate(PaverColor c) { Material n = new(); n.Name = c.Name; n.Color = c.Argb; return n; }).ToList(), sequences);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A null result is treated as no rows, which switches back to order mode.
        sequences = dlg.Rows ?? new List<string[]>();
        if (sequences.Count > 0) sequenceRadio.Checked = true; else orderRadio.Checked = true;
        UpdateSummary();
    }

    private Button CreateSideButton(string text, int y)
    {
        var b = ButtonFactory.Create(text, ModuleKind.Second, 140, 28);
        b.Location = new Point(250, y);
        return b;
    }

    /// <summary>
    /// Sequences apply only when both the radio is checked and at least one row exists.
    /// </summary>
    private bool UsesSequences() => sequenceRadio.Checked && sequences.Count > 0;

    private void UpdateSummary()
    {
        // In sequence mode with rows, the summary shows the first row's length (0 if that row is
        // null) and the row count. For example, 3 rows of 4 show 4 and 3 between table texts.
        summaryLabel.Text = sequenceRadio.Checked
            ? (sequences.Count > 0 ? StringTable.Text157() + (sequences[0] != null ? sequences[0].Length : 0).ToString() + StringTable.Text158() + sequences.Count.ToString()
                            : StringTable.Text156())
            : StringTable.Text155();
        materialList.Invalidate();
        preview.Invalidate();
    }

    // ------------------------------------------------------------------
    // Order list
    // ------------------------------------------------------------------
    private void MoveMaterial(int n)
    {
        // n is the step, −1 or +1. A move past either end, such as moving index 0 up to −1, is
        // ignored.
        int i = materialList.SelectedIndex;
        if (i < 0) return;
        int j = i + n;
        if (j < 0 || j >= materialList.Items.Count) return;
        object o = materialList.Items[i];
        materialList.Items.RemoveAt(i);
        materialList.Items.Insert(j, o);
        // Re-selects the moved item, so repeated clicks keep moving the same material.
        materialList.SelectedIndex = j;
        orderRadio.Checked = true; UpdateSummary();
    }

    // ------------------------------------------------------------------
    // Pick / read values
    // ------------------------------------------------------------------
    private void PickOrigin()
    {
        if (gapProvider == null) return;
        try
        {
            Vector2? r = gapProvider();
            // A null result leaves the current origin text unchanged.
            if (r.HasValue)
            {
                originXBox.Text = r.Value.X.ToString(StringTable.Text152(), CultureInfo.InvariantCulture);
                originYBox.Text = r.Value.Y.ToString(StringTable.Text152(), CultureInfo.InvariantCulture);
            }
        }
        catch (Exception ex) { MessageBox.Show(this, StringTable.Text159() + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void ReadAngle(Func<double?>? reader)
    {
        if (reader == null) return;
        try
        {
            double? a = reader();
            if (!a.HasValue) return;
            // Normalises to [−180, 180), which is inside the control's range. For example, 3π/2
            // gives 270, then (450 % 360 + 360) % 360 − 180 = −90. The added 360 handles
            // negatives, so −270 gives 90.
            double deg = a.Value * 180.0 / Math.PI;
            deg = ((deg + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
            angleInput.Value = (decimal)deg;
            // Must come after the Value assignment, because its ValueChanged handler clears
            // pickedRotation.
            pickedRotation = a;
            preview.Invalidate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, StringTable.Text160() + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static bool TryParseCoordinate(string? s, out double v)
    {
        // Commas become dots, so "1,5" reads as 1.5. Thousands separators are not accepted by
        // NumberStyles.Float, and the result must also pass AngleMath.IsFinite.
        return double.TryParse(s?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && AngleMath.IsFinite(v);
    }

    private Dictionary<string, int> BuildColorMap()
    {
        // Colour names match case-insensitively. With duplicate names, the first colour's ARGB is
        // kept.
        var m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var spec = specCombo.SelectedItem as PaverSpec;
        if (spec != null)
        {
            foreach (var c in spec.Colors) if (!m.ContainsKey(c.Name)) m[c.Name] = c.Argb;
        }
        return m;
    }

    private static Color ResolveColor(Dictionary<string, int> m, string? name)
    {
        // A null name or a name missing from the map draws in a neutral grey.
        return name != null && m.TryGetValue(name, out int g) ? Color.FromArgb(g) : Color.FromArgb(160, 160, 160);
    }

    /// <summary>
    /// Draws each list entry as a colour swatch followed by its 1-based position and name. Any
    /// exception stops drawing that item without reporting it.
    /// </summary>
    private void OnDrawMaterialItem(object? o, DrawItemEventArgs e)
    {
        try
        {
            e.DrawBackground();
            // DrawItem can arrive with an index outside the list, for instance −1 when it is
            // empty.
            if (e.Index < 0 || e.Index >= materialList.Items.Count) return;
            string name = materialList.Items[e.Index].ToString()!;
            Color c = ResolveColor(BuildColorMap(), name);
            var sw = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 3, 14, 14);
            using (var b = new SolidBrush(c)) e.Graphics.FillRectangle(b, sw);
            e.Graphics.DrawRectangle(Pens.Gray, sw);
            using var txt = new SolidBrush(e.ForeColor);
            e.Graphics.DrawString(StringTable.Text161() + (e.Index + 1).ToString() + StringTable.Text102() + name, e.Font!, txt, e.Bounds.X + 24, e.Bounds.Y + 2);
            e.DrawFocusRectangle();
        }
        catch { }
    }

    /// <summary>
    /// In sequence mode the preview row picks a sequence row and the column picks a name within it.
    /// In order mode only the row matters, cycling through the list. The double modulo wraps
    /// negatives too: with 2 rows, r=5 picks row 1, and a row of 3 with c=7 picks entry 1.
    /// </summary>
    private string PickColorName(int r, int c, List<string> colors, string def)
    {
        if (UsesSequences())
        {
            string[] row = sequences[((r % sequences.Count) + sequences.Count) % sequences.Count];
            return (row == null || row.Length == 0) ? def : row[((c % row.Length) + row.Length) % row.Length];
        }
        if (colors.Count <= 0) return def;
        return colors[((r % colors.Count) + colors.Count) % colors.Count];
    }

    private void OnPreviewPaint(object? o, PaintEventArgs e)
    {
        try
        {
            var g = e.Graphics;
            g.Clear(Color.White);
            Dictionary<string, int> map = BuildColorMap();
            List<string> colors = materialList.Items.Cast<object>().Select(delegate(object i) { return i.ToString()!; }).ToList();
            // Fallback name is the first key the map yields. It stays null when the spec has no
            // colours, and ResolveColor then gives grey.
            string def = null!;
            foreach (var kv in map) { def = kv.Key; break; }

            if (schemeCombo.SelectedIndex == 5 && pattern != null && pattern.Cells.Count > 0)
            {
                DrawCustomPattern(g, map, colors, def);
                DrawCompass(g);
                return;
            }

            // Built-in preview: 6 staggered rows of pavers.
            int u = (preview.Height - 2) / 6 - 2;
            int w = u * 2;
            // Row stagger by scheme index: index 1 offsets every other row by half a paver, index
            // 2 by thirds, indices 3 and up by halves, and index 0 not at all. For example, with
            // step 2 and w 34, odd rows shift 17 px.
            int step = schemeCombo.SelectedIndex == 1 ? 2 : (schemeCombo.SelectedIndex == 2 ? 3 : (schemeCombo.SelectedIndex >= 3 ? 2 : 1));

            for (int row = 0; row < 6; ++row)
            {
                // Rows are laid from the bottom edge upward.
                int y0 = preview.Height - 2 - (row + 1) * (u + 2);
                int x0 = (row % step * w) / step;
                int col = 0;
                // Starting one paver left of the offset covers the left edge after the stagger
                // shift.
                for (int x = x0 - w; x < preview.Width; x += w + 2, ++col)
                {
                    string name = PickColorName(row, col, colors, def);
                    using var brush = new SolidBrush(ResolveColor(map, name));
                    g.FillRectangle(brush, x, y0, w, u);
                }
            }

            DrawCompass(g);
        }
        catch { }
    }

    private void DrawCompass(Graphics g)
    {
        // The compass sits in the top-right corner. Its arrow points counterclockwise from the +x
        // axis, and sin is subtracted because screen y grows downward.
        float cx = preview.Width - 40;      // center
        float cy = 37;                  // center

        g.FillEllipse(Brushes.White, cx - 29, cy - 29, 58, 58);
        g.DrawEllipse(Pens.LightGray, cx - 29, cy - 29, 58, 58);
        double rad = (double)angleInput.Value * Math.PI / 180.0;
        var tip = new PointF(cx + (float)Math.Cos(rad) * 23, cy - (float)Math.Sin(rad) * 23);
        using var p = new Pen(ButtonFactory.AccentColor, 2);
        g.DrawLine(p, cx, cy, tip.X, tip.Y);
        // The two arrowhead strokes are 8 px long, angled 0.5 rad either side of the arrow
        // direction.
        g.DrawLine(p, tip.X, tip.Y, tip.X - (float)Math.Cos(rad - 0.5) * 8, tip.Y + (float)Math.Sin(rad - 0.5) * 8);
        g.DrawLine(p, tip.X, tip.Y, tip.X - (float)Math.Cos(rad + 0.5) * 8, tip.Y + (float)Math.Sin(rad + 0.5) * 8);
    }

    /// <summary>
    /// Tiles the custom pattern across the preview in units of one paver width. A cell is
    /// defaultRows units long along x, or along y when rotated.
    /// </summary>
    private void DrawCustomPattern(Graphics g, Dictionary<string, int> map, List<string> colors, string def)
    {
        var spec = specCombo.SelectedItem as PaverSpec;
        double j = (double)jointInput.Value / 1000.0;
        // Same rows-per-length formula as EditPattern and ApplySettings, falling back to 2 without
        // a spec.
        int defaultRows = spec != null
            ? Math.Max(1, (int)Math.Round((spec.LengthMm / 1000.0 + j) / Math.Max(spec.WidthMm / 1000.0 + j, 1e-9)))
            : 2;
        // Unit size in pixels, kept between 6 and 18. For example, a 120 px preview with pattern
        // height 2 gives 120/4 = 30, clamped to 18.
        int gridH = Math.Max(6, Math.Min(preview.Height / (pattern!.Height * 2), 18));
        // Two extra repeats in each direction cover partial tiles at the edges.
        int gridW = ((preview.Width / (pattern.Width * gridH)) + 2);
        int viewRows = preview.Height / (pattern.Height * gridH) + 2;
        for (int dblRow = 0; dblRow < viewRows; ++dblRow)
        {
            for (int dblCol = 0; dblCol < gridW; ++dblCol)
            {
                foreach (var u in pattern.Cells)
                {
                    int w = (u.Rotated ? 1 : defaultRows) * gridH;
                    int h = (u.Rotated ? defaultRows : 1) * gridH;
                    int x = (dblCol * pattern.Width + u.OffsetX) * gridH;
                    // Y is flipped, so pattern offsets grow upward from the bottom edge.
                    int y = preview.Height - (dblRow * pattern.Height + u.OffsetY) * gridH - h;
                    // Colours are chosen from absolute unit row and column, so sequences run
                    // across pattern repeats.
                    string name = PickColorName(dblRow * pattern.Height + u.OffsetY, dblCol * pattern.Width + u.OffsetX, colors, def);
                    using var brush = new SolidBrush(ResolveColor(map, name));
                    // Two pixels are trimmed from each cell to show the joint.
                    g.FillRectangle(brush, x, y, w - 2, h - 2);
                }
            }
        }
    }

    private void OnSpecChanged()
    {
        // Refills the colour choices from the new spec. A joint width of zero takes the spec's
        // default.
        materialCombo.Items.Clear();
        var spec = specCombo.SelectedItem as PaverSpec;
        if (spec == null) return;
        foreach (var c in spec.Colors) materialCombo.Items.Add(c.Name);
        if (materialCombo.Items.Count > 0) materialCombo.SelectedIndex = 0;
        if (jointInput.Value == 0 && spec.JointMm > 0) jointInput.Value = (decimal)spec.JointMm;
        // Material names belong to a spec, so switching to a spec whose name differs from the
        // input's drops both the order list and the sequences.
        if (spec.Name != GetInput().Name)
        {
            materialList.Items.Clear();
            sequences = new List<string[]>();
        }
        UpdateSummary();
    }

    /// <summary>
    /// Exceptions from ApplySettings are shown, and the dialog stays open.
    /// </summary>
    private void Confirm()
    {
        try { ApplySettings(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ApplySettings()
    {
        var spec = specCombo.SelectedItem as PaverSpec;
        if (spec == null)
        {
            MessageBox.Show(this, StringTable.Text162(), StringTable.Text048(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Index-to-enum cast; it relies on the combo order matching LayoutScheme.
        LayoutScheme scheme = (LayoutScheme)schemeCombo.SelectedIndex;
        // Second mode allows only indices up to 2 and angles that are multiples of 90 within 1e-6.
        // For example, 180 passes, while 45 gives 0.5 − Round(0.5)=0.5 and is rejected.
        if (GetInput().Mode == PanelMode.Second && ((int)scheme > 2 || Math.Abs((double)angleInput.Value / 90.0 - Math.Round((double)angleInput.Value / 90.0)) > 1e-6))
        {
            MessageBox.Show(this, StringTable.Text163(), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        double j = (double)jointInput.Value / 1000.0;
        double l = spec.LengthMm / 1000.0;
        double w = spec.WidthMm / 1000.0;

        // Herringbone needs the length to fit within two widths plus joints. For example, 200×100
        // with a 2 mm joint passes (0.2 ≤ 0.204), while 300×100 fails.
        if ((scheme == LayoutScheme.Herringbone90 || scheme == LayoutScheme.Herringbone45) && l > 2 * (w + j) + 1e-9)
        {
            MessageBox.Show(this, StringTable.Text164(), StringTable.Text048(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (scheme == LayoutScheme.Custom)
        {
            if (pattern == null || pattern.Cells.Count == 0) { MessageBox.Show(this, StringTable.Text165(), StringTable.Text048(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The length must fit within the rounded width count. For example, 250×100 with no
            // joint gives 2.5, which Math.Round rounds to even, 2, and 0.25 > 0.2 is rejected.
            int defaultRows = Math.Max(1, (int)Math.Round((l + j) / Math.Max(w + j, 1e-9)));
            if (l > defaultRows * (w + j) + 1e-9) { MessageBox.Show(this, StringTable.Text166() + defaultRows.ToString() + StringTable.Text167(), StringTable.Text048(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        }
        // Origin text must parse as finite numbers before anything is written.
        if (!TryParseCoordinate(originXBox.Text, out double x) || !TryParseCoordinate(originYBox.Text, out double y))
        {
            MessageBox.Show(this, StringTable.Text168(), StringTable.Text048(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // All checks have passed. From here on the copy is overwritten, and the length goes to
        // TileWidth and the width to TileHeight.
        GetInput().Name = spec.Name;
        GetInput().TileWidth = l;
        GetInput().TileHeight = w;
        GetInput().TileThickness = spec.ThicknessMm / 1000.0;
        GetInput().JointWidth = j;
        GetInput().Materials = spec.Colors.Select(delegate(PaverColor c) { Material n = new(); n.Name = c.Name; n.Color = c.Argb; return n; }).ToList();
        GetInput().Scheme = scheme;
        GetInput().Pattern = pattern != null ? pattern.Clone() : null;
        // Rotation precedence: a picked radian value, then the original radians if the angle is
        // unchanged, else the typed degrees converted.
        GetInput().Rotation = pickedRotation ?? (angleInput.Value == initialAngle ? initialRotation : (double)angleInput.Value * Math.PI / 180.0);
        GetInput().Origin = new Vector2(x, y);
        GetInput().FallbackMaterials = materialList.Items.Cast<object>().Select(delegate(object i) { return i.ToString()!; }).ToList();
        // Sequences are kept only in sequence mode, and each row is cloned.
        GetInput().MaterialSequences = sequenceRadio.Checked ? sequences.Select(delegate(string[] a) { return (string[])a.Clone(); }).ToList() : new List<string[]>();
        GetInput().IsDetailed = detailedCheck.Checked;

        // The estimate reads the copy just written, so the detail flag and sizes must be set
        // first. Anything but Yes, with No as the default, keeps the dialog open with the copy
        // already updated.
        if (GetInput().IsDetailed && LayoutGenerator.EstimateTileCount(GetInput()) > LayoutGenerator.MaxItemCount)
        {
            if (MessageBox.Show(this, StringTable.Text169() + LayoutGenerator.EstimateTileCount(GetInput()).ToString() + StringTable.Text170() + LayoutGenerator.MaxItemCount.ToString() + StringTable.Text171(),
                StringTable.Text048(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        }

        // The callback receives the finished settings; the dialog stays open if it fails.
        if (resultCallback != null)
        {
            // A cancellation returns silently and other exceptions are shown. Both leave
            // DialogResult unset, so the form stays open.
            try { resultCallback(GetInput()); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        }
        // Setting DialogResult closes the modal form with OK.
        DialogResult = DialogResult.OK;
    }

    private void OnSettingsClicked(object? o, EventArgs e)
    {
        // Opens the settings dialog on the current settings and mode. Its options replace the
        // copy's settings only on OK, and it is disposed either way.
        var d = new SettingsDialog(GetInput().Settings, GetInput().Mode);
        try
        {
            // The factory is called lazily, with the settings dialog passed in, and only when that
            // dialog asks for a pattern.
            d.PatternSource = delegate { return patternFormFactory != null ? patternFormFactory(d) : null; };
            if (d.ShowDialog(this) == DialogResult.OK) GetInput().Settings = d.Options;
        }
        finally { d.Dispose(); }
    }
}

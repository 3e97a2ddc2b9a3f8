/*
 * Lets the user browse, edit and save vehicles in the library. Vehicles appear in a tree grouped
 * by category. Selecting a vehicle loads a cloned draft into the text fields, the unit list and
 * the unit editor, and edits change only that draft until Save passes it to the library. Tree
 * selection goes to LoadDraft, then ReloadUnitsList, then OnUnitSelect. Every edit ends in
 * RefreshValidation, which enables Save only for a valid draft that is not built-in. Create and
 * Duplicate make drafts that stay out of the tree until they are saved.
 */
using ZenroZo.VehiclePassage.Core.Model;
using ZenroZo.Sdk;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZenroZo.VehiclePassage.Ui;

/// <summary>Диалог библиотеки машин: список по категориям, редактор звеньев, импорт/экспорт.</summary>
internal sealed class LibraryDialog : Form
{
    /// <summary>
    /// Feeds the tree and receives the results of Save, Delete, Import and Export.
    /// </summary>
    private readonly VehicleLibrary _library;

    private readonly TreeView _tree = new TreeView();
    private readonly TextBox _name = new TextBox();
    private readonly TextBox _category = new TextBox();
    private readonly TextBox _source = new TextBox();
    private readonly Panel _preview = new Panel();
    private readonly ListBox _units = new ListBox();
    private readonly ListBox _errors = new ListBox();
    private readonly UnitEditor _unitEditor = new UnitEditor();
    private readonly Button _addUnit = new Button();
    private readonly Button _removeUnit = new Button();
    private readonly Button _create = new Button();
    private readonly Button _duplicate = new Button();
    private readonly Button _delete = new Button();
    private readonly Button _export = new Button();
    private readonly Button _import = new Button();
    private readonly Button _save = new Button();

    /// <summary>Черновик машины, которую сейчас редактируем.</summary>
    private Vehicle _draft;

    /// <summary>
    /// True while LoadDraft fills the text boxes, so their TextChanged handlers do not write back
    /// into the draft or validate halfway through a load.
    /// </summary>
    private bool _loading;

    public LibraryDialog(VehicleLibrary library)
    {
        _library = library;
        Text = "Библиотека машин";
        ClientSize = new Size(900, 690);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 9F);
        Icon = AldetixIcon.Create();

        _tree.SetBounds(12, 12, 220, 604);
        _tree.HideSelection = false;
        // Every selection, including the one ReloadTree makes in code, replaces the draft, so
        // unsaved edits to the previous draft are lost.
        _tree.AfterSelect += delegate { OnTreeSelect(); };
        Controls.Add(_tree);

        var lblName = new Label { Text = "Название:", Location = new Point(246, 14), Size = new Size(90, 20) };
        _name.SetBounds(340, 11, 260, 22);
        // Edits go straight into the cloned draft. The null check matters because the fields are
        // cleared and disabled when no vehicle is loaded.
        _name.TextChanged += delegate { if (!_loading && _draft != null) { _draft.Name = _name.Text; RefreshValidation(); } };
        var lblCategory = new Label { Text = "Категория:", Location = new Point(246, 42), Size = new Size(90, 20) };
        _category.SetBounds(340, 39, 260, 22);
        _category.TextChanged += delegate { if (!_loading && _draft != null) { _draft.Category = _category.Text; RefreshValidation(); } };
        var lblSource = new Label { Text = "Источник габаритов:", Location = new Point(246, 70), Size = new Size(140, 20) };
        _source.SetBounds(340, 67, 260, 22);
        _source.TextChanged += delegate { if (!_loading && _draft != null) { _draft.Source = _source.Text; RefreshValidation(); } };

        _preview.SetBounds(610, 11, 278, 90);
        _preview.BorderStyle = BorderStyle.FixedSingle;
        _preview.Paint += delegate (object sender, PaintEventArgs e)
        {
            // Redraws from whatever the current draft is, so callers only need to call Invalidate
            // on the panel after changing the draft.
            VehiclePreview.Draw(e.Graphics, _preview.ClientRectangle, _draft, Color.FromArgb(0, 137, 194));
        };
        Controls.Add(_preview);

        var lblUnits = new Label { Text = "Звенья:", Location = new Point(246, 100), Size = new Size(90, 20) };
        _units.SetBounds(246, 122, 160, 90);
        _units.SelectedIndexChanged += delegate { OnUnitSelect(); };

        _addUnit.Text = "Добавить звено";
        _addUnit.SetBounds(414, 122, 118, 26);
        _addUnit.FlatStyle = FlatStyle.System;
        _addUnit.Click += delegate { OnAddUnit(); };
        _removeUnit.Text = "Удалить звено";
        _removeUnit.SetBounds(414, 152, 118, 26);
        _removeUnit.FlatStyle = FlatStyle.System;
        _removeUnit.Click += delegate { OnRemoveUnit(); };

        var lblErrors = new Label { Text = "Ошибки:", Location = new Point(546, 100), Size = new Size(90, 20) };
        _errors.SetBounds(546, 122, 342, 90);
        _errors.ForeColor = Color.FromArgb(180, 0, 0);

        _unitEditor.Location = new Point(246, 222);
        // The editor was given the unit object itself in OnUnitSelect, so this event only has to
        // trigger a redraw and revalidation.
        _unitEditor.Changed += delegate { RefreshPreviewAndValidation(); };

        Controls.Add(lblName);
        Controls.Add(_name);
        Controls.Add(lblCategory);
        Controls.Add(_category);
        Controls.Add(lblSource);
        Controls.Add(_source);
        Controls.Add(lblUnits);
        Controls.Add(_units);
        Controls.Add(_addUnit);
        Controls.Add(_removeUnit);
        Controls.Add(lblErrors);
        Controls.Add(_errors);
        Controls.Add(_unitEditor);

        _create.Text = "Создать";
        _duplicate.Text = "Создать копию";
        _delete.Text = "Удалить";
        _export.Text = "Экспорт";
        _import.Text = "Импорт";
        _save.Text = "Сохранить";
        var close = new Button { Text = "Закрыть", DialogResult = DialogResult.OK };

        // Places the buttons left to right at 116-pixel steps (108 wide plus an 8-pixel gap), so
        // the seventh, Close, starts at x = 12 + 6·116 = 708.
        Button[] buttons = { _create, _duplicate, _delete, _export, _import, _save, close };
        int bx = 12;
        foreach (var b in buttons)
        {
            b.FlatStyle = FlatStyle.System;
            b.SetBounds(bx, 650, 108, 28);
            Controls.Add(b);
            bx += 116;
        }
        _create.Click += delegate { OnCreate(); };
        _duplicate.Click += delegate { OnDuplicate(); };
        _delete.Click += delegate { OnDelete(); };
        _export.Click += delegate { OnExport(); };
        _import.Click += delegate { OnImport(); };
        _save.Click += delegate { OnSave(); };
        // Close also serves as the cancel button, so Esc closes the dialog through the same
        // button.
        CancelButton = close;

        // Starts with nothing selected and an empty draft, which leaves every edit control
        // disabled.
        ReloadTree(null);
        LoadDraft(null);
    }

    /// <summary>
    /// Builds one top-level node per category in the order the library yields vehicles, with an
    /// empty category going under "Прочее". Built-in vehicles get a grey, tagged label. If a leaf's
    /// Id equals selectId, it is selected after EndUpdate, which raises AfterSelect and reloads the
    /// draft from the library's object. When several Ids match, the last one wins.
    /// </summary>
    private void ReloadTree(string selectId)
    {
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        var categories = new Dictionary<string, TreeNode>();
        TreeNode toSelect = null;
        foreach (var v in _library.All())
        {
            string cat = string.IsNullOrEmpty(v.Category) ? "Прочее" : v.Category;
            TreeNode node;
            if (!categories.TryGetValue(cat, out node))
            {
                node = new TreeNode(cat);
                _tree.Nodes.Add(node);
                categories[cat] = node;
            }
            var leaf = new TreeNode(v.Name + (v.IsBuiltIn ? "  [встроенная]" : "")) { Tag = v };
            if (v.IsBuiltIn) leaf.ForeColor = Color.FromArgb(100, 100, 100);
            node.Nodes.Add(leaf);
            if (selectId != null && v.Id == selectId) toSelect = leaf;
        }
        _tree.ExpandAll();
        _tree.EndUpdate();
        if (toSelect != null) _tree.SelectedNode = toSelect;
    }

    private void OnTreeSelect()
    {
        // Category nodes carry no Tag, so selecting one yields null and clears the editor.
        var v = _tree.SelectedNode == null ? null : _tree.SelectedNode.Tag as Vehicle;
        LoadDraft(v);
    }

    private void LoadDraft(Vehicle vehicle)
    {
        _loading = true;
        // Works on a clone so that the library object stays untouched until OnSave hands the draft
        // to AddOrReplaceUser.
        _draft = vehicle == null ? null : vehicle.Clone();
        bool editable = _draft != null && !_draft.IsBuiltIn;
        _name.Text = _draft == null ? "" : _draft.Name;
        _category.Text = _draft == null ? "" : _draft.Category;
        _source.Text = _draft == null ? "" : _draft.Source;
        _name.Enabled = editable;
        _category.Enabled = editable;
        _source.Enabled = editable;
        _addUnit.Enabled = editable;
        _removeUnit.Enabled = editable;
        // Disabled here and then re-enabled by RefreshValidation at the end if the draft is valid
        // and editable.
        _save.Enabled = false;
        _delete.Enabled = _draft != null && !_draft.IsBuiltIn;
        // Built-in vehicles are read-only but can still be duplicated into an editable copy.
        _duplicate.Enabled = _draft != null;
        ReloadUnitsList();
        _preview.Invalidate();
        _loading = false;
        RefreshValidation();
    }

    private void ReloadUnitsList()
    {
        _units.Items.Clear();
        if (_draft == null) { _unitEditor.Clear(); return; }
        for (int i = 0; i < _draft.Units.Count; i++)
        {
            var u = _draft.Units[i];
            _units.Items.Add(string.IsNullOrEmpty(u.Name) ? "Звено " + (i + 1) : u.Name);
        }
        // Setting index 0 raises SelectedIndexChanged, so OnUnitSelect binds the first unit.
        if (_units.Items.Count > 0) _units.SelectedIndex = 0; else _unitEditor.Clear();
    }

    private void OnUnitSelect()
    {
        if (_draft == null || _units.SelectedIndex < 0) { _unitEditor.Clear(); return; }
        // The list index is also the Units index, because ReloadUnitsList fills the list from
        // Units in order. The second argument tells the editor whether this is the first unit.
        _unitEditor.Bind(_draft.Units[_units.SelectedIndex], _units.SelectedIndex == 0);
        _unitEditor.Enabled = !_draft.IsBuiltIn;
    }

    private void OnAddUnit()
    {
        if (_draft == null) return;
        // Names the unit by position: with two existing units, the new one is "Звено 3", 5.0 long
        // and 2.5 wide.
        var u = new VehicleUnit { Name = "Звено " + (_draft.Units.Count + 1), Length = 5.0, Width = 2.5 };
        // Only units after the first get a hitch, here a saddle with a 90 fold limit, so the lead
        // unit stays without one.
        if (_draft.Units.Count > 0)
            u.Hitch = new Hitch { Kind = HitchKind.Saddle, MaxFoldAngle = 90 };
        _draft.Units.Add(u);
        ReloadUnitsList();
        // ReloadUnitsList has just selected index 0, so this moves the selection to the newly
        // added last unit.
        _units.SelectedIndex = _draft.Units.Count - 1;
        RefreshPreviewAndValidation();
    }

    private void OnRemoveUnit()
    {
        if (_draft == null || _units.SelectedIndex < 0) return;
        if (_draft.Units.Count <= 1) return; // одно звено (тягач без прицепов) должно остаться
        // Removes by list index, which matches the Units order.
        _draft.Units.RemoveAt(_units.SelectedIndex);
        ReloadUnitsList();
        RefreshPreviewAndValidation();
    }

    private void OnCreate()
    {
        // The "N" format gives a 32-character hex Id with no dashes. The default is a tractor with
        // a steered axle at 1.2 (35 steer limit) and a fixed axle at 5.0.
        var v = new Vehicle { Id = Guid.NewGuid().ToString("N"), Name = "Новая машина", Category = "Прочее", Source = "" };
        var u = new VehicleUnit { Name = "Тягач", Length = 6.0, Width = 2.5, FrontOverhang = 1.0, RearOverhang = 1.0 };
        u.Axles.Add(new Axle { Dist = 1.2, Track = 2.0, WheelWidth = 0.3, WheelRadius = 0.5, Type = AxleType.Steered, MaxSteerAngle = 35 });
        u.Axles.Add(new Axle { Dist = 5.0, Track = 2.0, WheelWidth = 0.3, WheelRadius = 0.5, Type = AxleType.Fixed });
        v.Units.Add(u);
        // Drops the tree highlight because this draft is not in the library yet.
        _tree.SelectedNode = null;
        LoadDraft(v);
    }

    private void OnDuplicate()
    {
        if (_draft == null) return;
        var copy = _draft.Clone();
        // A fresh Id makes Save add a new entry instead of replacing the original, and clearing
        // IsBuiltIn makes a copy of a built-in vehicle editable.
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Name = copy.Name + " - копия";
        copy.IsBuiltIn = false;
        _tree.SelectedNode = null;
        LoadDraft(copy);
    }

    private void OnDelete()
    {
        if (_draft == null || _draft.IsBuiltIn) return;
        var r = MessageBox.Show("Удалить машину «" + _draft.Name + "»?", "Библиотека машин",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;
        // Removes by Id. After the reload, nothing is selected and the editor is emptied.
        _library.RemoveUser(_draft.Id);
        ReloadTree(null);
        LoadDraft(null);
    }

    private void OnExport()
    {
        using (var dlg = new SaveFileDialog { Filter = "JSON (*.json)|*.json", FileName = "vehicles.json" })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _library.Export(dlg.FileName);
            MessageBox.Show("Библиотека выгружена в файл.", "Экспорт", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void OnImport()
    {
        using (var dlg = new OpenFileDialog { Filter = "JSON (*.json)|*.json" })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Shows the count that Import returns, then rebuilds the tree while keeping the
            // current draft loaded.
            int n = _library.Import(dlg.FileName);
            MessageBox.Show("Добавлено машин: " + n, "Импорт", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ReloadTree(null);
        }
    }

    private void OnSave()
    {
        if (_draft == null || _draft.IsBuiltIn) return;
        // Checks validation again instead of relying on the Save button state, and returns
        // silently if there is any error.
        if (VehicleValidation.Check(_draft).Count > 0) return;
        // Gives an Id to a draft that lacks one, so it can be stored and reselected.
        if (string.IsNullOrEmpty(_draft.Id)) _draft.Id = Guid.NewGuid().ToString("N");
        _draft.IsBuiltIn = false;
        _library.AddOrReplaceUser(_draft);
        // Reselecting by Id raises AfterSelect, which reloads a fresh clone of the stored vehicle.
        ReloadTree(_draft.Id);
    }

    private void RefreshPreviewAndValidation()
    {
        _preview.Invalidate();
        RefreshValidation();
    }

    private void RefreshValidation()
    {
        _errors.Items.Clear();
        // With no draft, the error list stays empty and Save stays disabled.
        if (_draft == null) { _save.Enabled = false; return; }
        var errors = VehicleValidation.Check(_draft);
        foreach (var er in errors) _errors.Items.Add(er);
        // Each validation message becomes one list entry, and Save is enabled only when there are
        // none and the vehicle is not built-in.
        _save.Enabled = errors.Count == 0 && !_draft.IsBuiltIn;
    }
}

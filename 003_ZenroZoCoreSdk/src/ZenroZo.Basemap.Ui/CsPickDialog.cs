/*
 * Lets the user pick a coordinate system from a given library. Fill rebuilds the list from the
 * whole library on every change of the filter text, and the chosen entry's Code is exposed through
 * SelectedCode.
 */
using ZenroZo.Geo;

namespace ZenroZo.Basemap.Ui;

/// <summary>Choice of a coordinate system from the product's library, with a filter by code or description.</summary>
internal sealed class CsPickDialog : Form
{
    private readonly IList<CsDefinition> _library;
    private readonly TextBox _filter = new();
    private readonly ListBox _list = new();

    public CsPickDialog(IList<CsDefinition> library)
    {
        _library = library;
        Text = "Система координат чертежа";
        Icon = ZenroZo.Sdk.AldetixIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 340);

        var hint = new Label { Text = "Поиск по коду или описанию:", Left = 12, Top = 12, Width = 436 };
        _filter.Left = 12; _filter.Top = 32; _filter.Width = 436;
        _filter.TextChanged += (_, _) => Fill();
        _list.Left = 12; _list.Top = 60; _list.Width = 436; _list.Height = 230;
        // A double-click closes the form with OK only when an item is selected.
        _list.DoubleClick += (_, _) => { if (_list.SelectedItem != null) DialogResult = DialogResult.OK; };

        var ok = new Button { Text = "Назначить", Left = 272, Top = 302, Width = 85, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Отмена", Left = 363, Top = 302, Width = 85, DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { hint, _filter, _list, ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
        // This first Fill runs with an empty filter and lists the whole library.
        Fill();
    }

    /// <summary>
    /// Null when nothing is selected, including after any refilter, since Clear drops the
    /// selection.
    /// </summary>
    public string? SelectedCode => (_list.SelectedItem as CsDefinition)?.Code;

    private void Fill()
    {
        var text = _filter.Text.Trim();
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var definition in _library)
        {
            // Keeps an entry when the filter is a case-insensitive substring of its code or
            // description; a null description counts as empty.
            if (text.Length == 0
                || definition.Code.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                || (definition.Description ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                _list.Items.Add(definition);
        }
        _list.EndUpdate();
    }
}

/*
 * Lets the user search the external QMS catalogue, check one record and copy its mapped tile
 * source into their own catalogue file. Search fills the list with up to 50 records and stores
 * each record in its row's Tag. Selecting a row fetches the full record, runs QmsMapper and keeps
 * the result in _current, which decides whether the import button is enabled. Import reads the
 * user's file, replaces or appends the source by Id and saves the whole list back. Every network
 * call builds a fresh client and blocks the UI thread behind a wait cursor, with no cancellation.
 */
using ZenroZo.Basemap.Core.Qms;
using ZenroZo.Basemap.Core.Tiles;
using ZenroZo.Geo.Net;

namespace ZenroZo.Basemap.Ui;

/// <summary>
/// External-catalogue search. The mapper's checks run when a record is selected,
/// so the details line already tells whether a record is usable; Import
/// adds the mapped source to the user's own catalogue file.
/// </summary>
internal sealed class QmsSearchTab : TabPage
{
    private readonly int _timeoutMs;
    private readonly TextBox _query = new();
    private readonly ListView _list = new();
    private readonly Label _details = new();
    private readonly Button _add = new();
    /// <summary>
    /// Mapper result for the selected row; it is null whenever nothing is selected or the lookup
    /// failed, and Import does nothing unless it is non-null and Ok.
    /// </summary>
    private QmsMapResult? _current;

    public QmsSearchTab(int timeoutMs)
    {
        _timeoutMs = timeoutMs;

        Text = "Каталог QMS";
        UseVisualStyleBackColor = true;

        _query.Left = 12; _query.Top = 12; _query.Width = 330;
        var search = new Button { Text = "Найти", Left = 350, Top = 10, Width = 110 };
        search.Click += (_, _) => Search();

        _list.Left = 12; _list.Top = 44; _list.Width = 448; _list.Height = 150;
        _list.View = View.Details; _list.FullRowSelect = true;
        _list.MultiSelect = false; _list.HideSelection = false;
        _list.Columns.Add("Источник", 210);
        _list.Columns.Add("Статус", 75);
        _list.Columns.Add("EPSG", 55);
        _list.Columns.Add("Автор записи", 100);
        _list.SelectedIndexChanged += (_, _) => ShowDetails();

        _details.Left = 12; _details.Top = 200; _details.Width = 448; _details.Height = 52;

        _add.Text = "Добавить в мои источники";
        _add.Left = 260; _add.Top = 258; _add.Width = 200; _add.Enabled = false;
        _add.Click += (_, _) => Import();

        Controls.AddRange(new Control[] { _query, search, _list, _details, _add });
    }

    /// <summary>
    /// A new transport and client are built for each request, using the timeout passed to the
    /// constructor.
    /// </summary>
    private QmsClient NewClient() => new(new HttpTileTransport(_timeoutMs),
                                         "AldetixBasemap/0.2 (+https://basemap-vendor.example)");

    private void Search()
    {
        // Everything is reset before the request, so a failed search leaves no earlier selection
        // that Import could still act on.
        _list.Items.Clear();
        _details.Text = string.Empty;
        _add.Enabled = false;
        _current = null;
        try
        {
            Cursor.Current = Cursors.WaitCursor;
            // Asks for the first page of up to 50 results from offset 0; with
            // CancellationToken.None the UI waits until the call returns or the transport times
            // out.
            var page = NewClient().Search(_query.Text.Trim(), 50, 0, CancellationToken.None);
            foreach (var record in page.Items)
            {
                var item = new ListViewItem(string.IsNullOrEmpty(record.Name) ? "без имени" : record.Name);
                item.SubItems.Add(record.Works ? "работает" : (record.CumulativeStatus ?? "неизвестно"));
                item.SubItems.Add(record.Epsg.ToString());
                item.SubItems.Add(record.SubmitterName ?? string.Empty);
                // The listed record rides along in Tag so ShowDetails can read its Id without
                // searching again.
                item.Tag = record;
                _list.Items.Add(item);
            }
            // page.Count is the total the catalogue reports; with 120 matches and more pages, the
            // text shows 120 and says the first 50 are listed.
            _details.Text = _list.Items.Count == 0
                ? "Каталог ничего не вернул по этому запросу."
                : "Найдено записей: " + page.Count
                  + (page.HasNext ? ", показаны первые " + _list.Items.Count : string.Empty);
        }
        catch (Exception ex)
        {
            // Any failure, network or parsing, is shown in the details label instead of a dialog,
            // and the list stays empty.
            _details.Text = "Каталог недоступен: " + ex.Message;
        }
        finally
        {
            Cursor.Current = Cursors.Default;
        }
    }

    private void ShowDetails()
    {
        // Reset before the selection check, because this handler also runs when a row is
        // deselected; the button stays off until the new record has been mapped.
        _current = null;
        _add.Enabled = false;
        if (_list.SelectedItems.Count == 0)
        {
            _details.Text = string.Empty;
            return;
        }
        var listed = (QmsRecord)_list.SelectedItems[0].Tag!;
        try
        {
            Cursor.Current = Cursors.WaitCursor;
            // The list row holds only the search record; Detail fetches the full record by Id, and
            // the mapper checks run on that.
            var record = NewClient().Detail(listed.Id, CancellationToken.None);
            _current = QmsMapper.Map(record);
            // A rejected record shows the mapper's Reason, and the button stays disabled.
            _details.Text = _current.Ok ? Describe(record) : "Источник не подходит: " + _current.Reason;
            _add.Enabled = _current.Ok;
        }
        catch (Exception ex)
        {
            // On failure _current is still null from the reset above, so Import stays unavailable.
            _details.Text = "Не удалось прочитать запись каталога: " + ex.Message;
        }
        finally
        {
            Cursor.Current = Cursors.Default;
        }
    }

    /// <summary>
    /// Builds three lines: the origin URL, the license and terms (each with a placeholder when
    /// empty), and the catalogue's check time or a no-data placeholder.
    /// </summary>
    private static string Describe(QmsRecord record)
    {
        var license = string.IsNullOrEmpty(record.LicenseName) ? "лицензия не указана" : record.LicenseName;
        var terms = string.IsNullOrEmpty(record.TermsOfUseUrl) ? "условия использования не указаны" : record.TermsOfUseUrl;
        return record.OriginUrl + Environment.NewLine + license + ". " + terms + Environment.NewLine
             + "Проверен каталогом: " + (string.IsNullOrEmpty(record.CheckedAt) ? "нет данных" : record.CheckedAt);
    }

    private void Import()
    {
        if (_current == null || !_current.Ok)
            return;
        var path = SourceCatalog.DefaultUserPath;

        var sources = new List<TileSource>();
        if (File.Exists(path))
        {
            try
            {
                // If the user's file cannot be read, the import is cancelled instead of
                // overwriting the file with only the new source.
                sources.AddRange(SourceCatalog.ReadFile(path));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ваш файл источников не читается, добавление отменено: " + ex.Message,
                    "Диспетчер карт", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        // Sources are matched by Id: an existing entry is replaced in place only after a Yes, and
        // a new one is appended at the end.
        var existing = sources.FindIndex(s => s.Id == _current.Source.Id);
        if (existing >= 0)
        {
            if (MessageBox.Show(this, "Источник с таким кодом уже есть в вашем каталоге. Перезаписать?",
                    "Диспетчер карт", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            sources[existing] = _current.Source;
        }
        else
        {
            sources.Add(_current.Source);
        }

        // Save writes the full list, so the entries read from the file are kept next to the new
        // one.
        SourceCatalog.Save(path, sources);
        MessageBox.Show(this, "Источник добавлен в " + path + Environment.NewLine
            + "Он появится в списке при следующем запуске команды BASEMAP.", "Диспетчер карт",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>First-use notice, shown once before any search is allowed.</summary>
    public static bool ConfirmNotice(IWin32Window owner)
    {
        // Only Yes counts as acceptance, and any other answer returns false; remembering the
        // answer is up to the caller.
        var answer = MessageBox.Show(owner,
            "Каталог QMS ведёт сообщество NextGIS. ALDETIX не проверяет записи каталога, не поставляет "
            + "картографические данные и не отвечает за их лицензионную чистоту." + Environment.NewLine + Environment.NewLine
            + "Права на данные и соблюдение условий правообладателя - зона ответственности пользователя." + Environment.NewLine + Environment.NewLine
            + "Продолжить?",
            "Внешний каталог источников", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        return answer == DialogResult.Yes;
    }
}

/*
 * Shows the file chosen in the palette: its name, path, total runs, a favourite toggle and its
 * command list, and runs a selected command. A run sends a load of the file followed by the
 * command name to the active document's command line. It then increments that command's run count,
 * stamps the last-run time and saves the settings. RunCompleted is raised after a run and after
 * the favourite toggle changes, so the owner can rebuild its view.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using ZenroZo.LispManager.Core;
using ZenroZo.LispManager.Core.Model;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ZenroZo.LispManager.Ui
{
    // Сведения о выбранном файле: его команды; запуск - загрузка файла и команда в командную строку.
    internal sealed class DetailsPanel : UserControl
    {
        private readonly Label _title = new Label();
        private readonly Label _path = new Label();
        private readonly Label _runs = new Label();
        private readonly CheckBox _favorite = new CheckBox();
        private readonly ListBox _commands = new ListBox();
        private readonly Button _run = new Button();
        /// <summary>
        /// The file being shown, or null; RunSelected and OnFavoriteChanged act on it.
        /// </summary>
        private LispFile _file;

        public event EventHandler RunCompleted;

        public DetailsPanel()
        {
            Dock = DockStyle.Fill;

            _title.Dock = DockStyle.Top;
            _title.Height = 24;
            _title.Font = new Font(Font, FontStyle.Bold);
            _path.Dock = DockStyle.Top;
            _path.Height = 36;
            _runs.Dock = DockStyle.Top;
            _runs.Height = 20;
            _favorite.Dock = DockStyle.Top;
            _favorite.Text = "Избранное";
            _favorite.CheckedChanged += OnFavoriteChanged;
            _commands.Dock = DockStyle.Fill;
            _commands.DoubleClick += (s, e) => RunSelected();
            _run.Dock = DockStyle.Bottom;
            _run.Text = "Выполнить";
            _run.Click += (s, e) => RunSelected();

            // Docked controls are laid out in reverse order of adding. _run, added last, takes the
            // bottom first; the top labels then stack as title, path, runs, favourite; _commands,
            // added first, fills what remains.
            Controls.Add(_commands);
            Controls.Add(_favorite);
            Controls.Add(_runs);
            Controls.Add(_path);
            Controls.Add(_title);
            Controls.Add(_run);
            // Starts in the empty state, with the toggle and the run button disabled.
            ShowFile(null);
        }

        public void ShowFile(LispFile file)
        {
            _file = file;
            var config = LibraryService.Instance.Config;
            _title.Text = file == null ? "Выберите файл или команду" : file.DisplayName;
            _path.Text = file == null ? "" : file.Path + (file.Missing ? "\nФайл не найден" : "");
            _runs.Text = file == null ? "" : "Запусков: " + config.TotalRuns(file.Path);
            _favorite.Enabled = file != null;
            // The handler is detached while the box is set, so showing a file neither saves the
            // settings nor raises RunCompleted.
            _favorite.CheckedChanged -= OnFavoriteChanged;
            _favorite.Checked = file != null && config.IsFavorite(file.Path);
            _favorite.CheckedChanged += OnFavoriteChanged;
            _commands.Items.Clear();
            if (file != null)
                foreach (var command in file.Commands) _commands.Items.Add(command.Name);
            // The first command is preselected so that Run works without a click in the list.
            if (_commands.Items.Count > 0) _commands.SelectedIndex = 0;
            // Run is enabled only for a present file with at least one command.
            _run.Enabled = file != null && !file.Missing && _commands.Items.Count > 0;
        }

        public void SelectCommand(string name)
        {
            // FindStringExact ignores case; a name not in the list leaves the selection unchanged.
            int index = _commands.FindStringExact(name);
            if (index >= 0) _commands.SelectedIndex = index;
        }

        public void RunSelected()
        {
            string name = _commands.SelectedItem as string;
            if (_file == null || _file.Missing || name == null) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // Backslashes become forward slashes so the path can sit in a lisp string without
            // escaping; e.g. C:\Lisp\a.lsp with command DRAW sends (load "C:/Lisp/a.lsp") DRAW
            // followed by a space that submits it.
            doc.SendStringToExecute("(load \"" + _file.Path.Replace('\\', '/') + "\") " + name + " ", true, false, true);

            var service = LibraryService.Instance;
            // The run is counted when the string is queued, not when the command finishes or
            // whether it succeeds.
            var meta = service.Config.EnsureMeta(_file.Path);
            int runs;
            // TryGetValue leaves runs at 0 on a first run, so the count becomes 1.
            meta.Runs.TryGetValue(name, out runs);
            meta.Runs[name] = runs + 1;
            meta.LastRun = DateTime.Now;
            service.SaveConfig();
            _runs.Text = "Запусков: " + service.Config.TotalRuns(_file.Path);
            if (RunCompleted != null) RunCompleted(this, EventArgs.Empty);
        }

        // Дерево палитры перестраивается по RunCompleted: так файл появляется в группе «Избранное».
        private void OnFavoriteChanged(object sender, EventArgs e)
        {
            if (_file == null) return;
            // Creates metadata on the first toggle and saves at once.
            LibraryService.Instance.Config.EnsureMeta(_file.Path).Favorite = _favorite.Checked;
            LibraryService.Instance.SaveConfig();
            if (RunCompleted != null) RunCompleted(this, EventArgs.Empty);
        }
    }
}

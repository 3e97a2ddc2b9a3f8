using System.Reflection;
using System.Windows.Forms;
using ZenroZo.LispManager;
using ZenroZo.LispManager.Core;
using ZenroZo.LispManager.Core.Config;
using ZenroZo.LispManager.Ui;

namespace ZenroZo.Tests.LispManager;

/// <summary>The palette as LISPMANAGER shows it, with the config and the sources in a temporary folder.</summary>
internal static class Palette
{
    /// <summary>
    /// A fresh Guid in "N" form (32 hex digits, no dashes) gives every test run its own folder, so
    /// runs never share a config or sources.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "zenrozo-lisp-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The static constructor runs before any member of Palette is used. The variable must
    /// therefore be set before anything reads LibraryConfig.DefaultPath.
    /// </summary>
    static Palette()
    {
        // The config lives in the user's profile (ApplicationData): under Mono that is XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "profile"));
        // Fails at once rather than let the tests write into the real user profile.
        if (!LibraryConfig.DefaultPath.StartsWith(Root)) throw new InvalidOperationException("config outside the test folder");
    }

    public static LibraryService Service => LibraryService.Instance;

    /// <summary>A folder of .lsp files made for the test: name → text.</summary>
    public static string Library(params string[] nameAndText)
    {
        // Eight hex digits of a new Guid keep each library folder apart inside Root.
        string dir = Path.Combine(Root, "lib" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        // The arguments come in pairs: even indexes are file names, odd ones their text. An odd
        // count makes the last name read past the array.
        for (int i = 0; i < nameAndText.Length; i += 2) File.WriteAllText(Path.Combine(dir, nameAndText[i]), nameAndText[i + 1]);
        return dir;
    }

    /// <summary>Opens the palette by its command on a fresh library of one source (arranged) and waits for its tree.</summary>
    public static LispManagerControl Open(string source, Action<LibraryConfig> arrange = null)
    {
        TestHost.Load(typeof(LispManagerExtension).Assembly);
        var config = Service.Config;
        // The service is a single instance shared by all tests, so sources, categories, files and
        // sort mode left by an earlier test are reset here. arrange runs after the reset, so it
        // can override any of them.
        config.Sources.Clear();
        config.Sources.Add(source);
        config.Categories.Clear();
        config.Files.Clear();
        config.SortMode = SortMode.Name;
        arrange?.Invoke(config);
        TestHost.Type("LISPMANAGER");
        // Searches every open form for the palette and throws if none holds it.
        var control = Application.OpenForms.Cast<Form>().Select(Find<LispManagerControl>).First(c => c != null);
        // An empty filter lets the tree show every node before the refresh.
        Find<TextBox>(control).Text = "";
        Scan(() => Item(control, "Обновить").PerformClick());
        return control;
    }

    /// <summary>Runs the action that starts a scan and waits until the tree is rebuilt.</summary>
    public static void Scan(Action start)
    {
        // The handler is subscribed before start runs, so a scan that completes at once still sets
        // the event.
        using var done = new ManualResetEventSlim();
        EventHandler handler = (s, e) => done.Set();
        Service.ScanCompleted += handler;
        start();
        Pump(() => done.IsSet);
        // Unsubscribed before the event is disposed, so a later scan cannot set a disposed event.
        Service.ScanCompleted -= handler;
        // Pumps a further 200 ms so the messages queued by the scan can rebuild the tree.
        Pump(() => false, 200);
    }

    /// <summary>
    /// Processes window messages until the condition holds or ms elapse (10 s by default). A
    /// timeout returns quietly, and the caller's next check then fails.
    /// </summary>
    public static void Pump(Func<bool> until, int ms = 10000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!until() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Depth first, with root itself tested first, so the outermost match wins.
    /// </summary>
    public static T Find<T>(Control root) where T : Control =>
        root as T ?? root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);

    public static TreeView Tree(Control control) => Find<TreeView>(control);

    /// <summary>The tree as text: "group (n)" lines, files and commands indented.</summary>
    public static string Show(Control control) =>
        string.Join("\n", Nodes(Tree(control).Nodes).Select(n => new string(' ', n.Level * 2) + n.Text));

    /// <summary>
    /// Pre-order: each node, then its subtree. This is the order Show prints.
    /// </summary>
    private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) =>
        nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

    /// <summary>
    /// A group node's text carries its count after two spaces, as in "name  (3)", so both forms
    /// match.
    /// </summary>
    public static TreeNode Node(Control control, string text) =>
        Nodes(Tree(control).Nodes).First(n => n.Text == text || n.Text.StartsWith(text + "  ("));

    /// <summary>A toolbar item (or an item of its drop-downs) of the palette by its text.</summary>
    public static ToolStripItem Item(Control control, string text)
    {
        var items = Find<ToolStrip>(control).Items.Cast<ToolStripItem>().ToList();
        // Only one level of drop-downs is searched. The ToList before AddRange is needed because
        // enumerating items lazily while adding to it would throw.
        items.AddRange(items.OfType<ToolStripDropDownItem>().SelectMany(d => d.DropDownItems.Cast<ToolStripItem>()).ToList());
        return items.First(i => i.Text == text);
    }

    public static void Click(Form form, string button) =>
        form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();

    /// <summary>Answers the next modal dialogs in turn, each by its step, while they are shown.</summary>
    public static void Answer(params Action<Form>[] steps)
    {
        var queue = new Queue<Action<Form>>(steps);
        Form last = null;
        // Polls every 50 ms from the UI thread, which keeps ticking inside a modal loop.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // The form answered last is skipped, so a dialog that is still closing is not answered
            // twice.
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && f != last);
            if (form == null) return;
            last = form;
            var step = queue.Dequeue();
            // The timer stops before the last step runs, so no tick can reach an empty queue while
            // that step opens another modal loop.
            if (queue.Count == 0) timer.Stop();
            step(form);
        };
        timer.Start();
    }

    /// <summary>Raises a protected event method of a control, as the mouse would (drag and drop, double-click).</summary>
    public static void Raise(Control control, string method, EventArgs e) =>
        control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)
            .Invoke(control, new object[] { e });
}

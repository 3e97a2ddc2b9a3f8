using System.Reflection;
using System.Windows.Forms;
using StandIn;

namespace ZenroZo.Tests.Paving;

/// <summary>Answers the paving dialogs as a user would: sets their controls and presses their buttons.</summary>
internal static class PavingUi
{
    /// <summary>
    /// OnClick is called directly: PerformClick does nothing while a button cannot be selected, as
    /// on a form that is never shown.
    /// </summary>
    private static readonly MethodInfo OnClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// Depth first, each control before its children. Find's index counts in this order.
    /// </summary>
    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var inner in All(c)) yield return inner;
        }
    }

    public static T Find<T>(Form form, int index = 0) where T : Control => All(form).OfType<T>().ElementAt(index);

    /// <summary>Presses the button whose text starts with the given text; returns the form's result.</summary>
    public static DialogResult Press(Form form, string text)
    {
        // The first button whose text starts with the given text, compared ordinally.
        var button = All(form).OfType<Button>().First(b => b.Text.StartsWith(text, StringComparison.Ordinal));
        OnClick.Invoke(button, new object[] { EventArgs.Empty });
        return form.DialogResult;
    }

    /// <summary>Answers the dialogs shown through ShowModalDialog in turn, while the command runs.</summary>
    public static string Run(Func<Form, DialogResult>[] answers, params string[] lines)
    {
        var queue = new Queue<Func<Form, DialogResult>>(answers);
        var saved = Host.ModalDialogHandler;
        // A dialog beyond the given answers throws, naming its title. The finally block restores
        // the handler, so no queue outlives the command.
        Host.ModalDialogHandler = form => queue.Count > 0 ? queue.Dequeue()(form) : throw new InvalidOperationException("unexpected dialog " + form.Text);
        try { return TestHost.Type(lines); }
        finally { Host.ModalDialogHandler = saved; }
    }

    /// <summary>Answers a form that the command shows by ShowDialog itself (message box, about box).</summary>
    public static string RunShown(Action<Form> answer, params string[] lines)
    {
        // Forms already open before the command are ignored, so only the one the command shows is
        // answered.
        var before = Application.OpenForms.Cast<Form>().ToList();
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
            if (form == null) return;
            // The timer stops before answering, so the form is answered once.
            timer.Stop();
            answer(form);
        };
        timer.Start();
        return TestHost.Type(lines);
    }

    public static DialogResult Mode(Form form, string mode) => Press(form, mode);

    /// <summary>The layout dialog: product by index, scheme by index, then OK.</summary>
    public static Func<Form, DialogResult> Layout(int scheme = 1, int spec = 0) => form =>
    {
        // On the layout dialog the first combo box is the product and the second the scheme.
        Find<ComboBox>(form, 0).SelectedIndex = spec;
        Find<ComboBox>(form, 1).SelectedIndex = scheme;
        return Press(form, "OK");
    };

    public static DialogResult Ok(Form form) => Press(form, "OK");
}

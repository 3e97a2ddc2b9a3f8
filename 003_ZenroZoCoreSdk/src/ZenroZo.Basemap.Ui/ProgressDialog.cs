/*
 * Shows a long job's progress: the caller calls Report after each step and checks Token, which the
 * Cancel button cancels.
 */
namespace ZenroZo.Basemap.Ui;

/// <summary>Modeless progress window with cancel; Report pumps the messages so that Cancel is heard.</summary>
internal sealed class ProgressDialog : Form
{
    private readonly CancellationTokenSource _cancel = new();
    private readonly ProgressBar _bar = new();
    private readonly Label _stage = new();

    public ProgressDialog(string title)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // The form has no title-bar buttons, so the Cancel button is the only way to stop the job.
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(400, 110);

        _stage.Left = 12; _stage.Top = 12; _stage.Width = 376;
        _bar.Left = 12; _bar.Top = 36; _bar.Width = 376; _bar.Height = 20;
        var cancel = new Button { Text = "Отмена", Left = 303, Top = 70, Width = 85 };
        cancel.Click += (_, _) =>
        {
            _cancel.Cancel();
            _stage.Text = "Отмена...";
        };
        Controls.AddRange(new Control[] { _stage, _bar, cancel });
    }

    public CancellationToken Token => _cancel.Token;

    public void Report(int done, int total, string stage)
    {
        // Maximum is at least 1, so a total of 0 still gives a valid bar; done is clamped into
        // 0..Maximum.
        _bar.Maximum = Math.Max(1, total);
        _bar.Value = Math.Max(0, Math.Min(_bar.Maximum, done));
        // After a cancel, the cancelling text stays in place instead of the count.
        if (!_cancel.IsCancellationRequested)
            _stage.Text = stage + ": " + done + " из " + total;
        Application.DoEvents();
    }

    protected override void Dispose(bool disposing)
    {
        // The token source belongs to this form and is disposed with it.
        if (disposing)
            _cancel.Dispose();
        base.Dispose(disposing);
    }
}

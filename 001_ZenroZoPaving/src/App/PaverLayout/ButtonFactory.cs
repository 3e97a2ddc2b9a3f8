using System.Drawing;
using System.Windows.Forms;
using ZenroZo.Sdk;

namespace App.PaverLayout;

/// <summary>
/// Buttons of the paving dialogs: ModuleKind.None is the main (accent) action, First a secondary and
/// Second a plain button.
/// </summary>
internal static class ButtonFactory
{
    public static readonly Color AccentColor = Color.FromArgb(8, 145, 178);

    public static Button Create(string text, ModuleKind kind, int width, int height)
    {
        var button = new Button { Text = text, Size = new Size(width, height) };
        Style(button, kind);
        return button;
    }

    public static void Style(Button button, ModuleKind kind)
    {
        if (kind == ModuleKind.None)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = AccentColor;
            button.ForeColor = Color.White;
        }
        else
        {
            button.FlatStyle = kind == ModuleKind.First ? FlatStyle.Standard : FlatStyle.System;
            button.UseVisualStyleBackColor = true;
        }
    }
}

/// <summary>What every paving dialog shares: the ALDETIX icon.</summary>
internal static class FormDefaults
{
    public static void Apply(Form form) => form.Icon = AldetixIcon.Create();
}

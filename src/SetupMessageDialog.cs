using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelvoTia;

internal enum SetupMessageKind
{
    Warning,
    Error
}

/// <summary>The setup's modal message box, in the theme's colours.</summary>
internal sealed class SetupMessageDialog : Form
{
    private const int TextWidth = 420;

    private SetupMessageDialog(string title, string text, Icon icon, params (string Text, DialogResult Result)[] buttons)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = SetupTheme.BgDeep;
        Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point);

        const int left = 68;
        Controls.Add(new PictureBox { Image = icon.ToBitmap(), Bounds = new Rectangle(20, 20, 32, 32) });
        var textSize = TextRenderer.MeasureText(text, Font, new Size(TextWidth, 0), TextFormatFlags.WordBreak);
        Controls.Add(new Label
        {
            Text = text,
            ForeColor = SetupTheme.TextPrimary,
            Bounds = new Rectangle(left, 20, TextWidth, textSize.Height + 4)
        });

        var top = 20 + Math.Max(32, textSize.Height + 4) + 20;
        ClientSize = new Size(left + TextWidth + 20, top + 34 + 20);
        var right = ClientSize.Width - 20;
        for (var i = buttons.Length - 1; i >= 0; i--)
        {
            var button = new SetupButton
            {
                Text = buttons[i].Text,
                DialogResult = buttons[i].Result,
                Bounds = new Rectangle(right - 96, top, 96, 34)
            };
            if (i == 0)
            {
                UiHelpers.StyleHubPrimaryButton(button, 6);
                AcceptButton = button;
            }
            else
                UiHelpers.StyleHubSecondaryButton(button, 6);
            if (i == buttons.Length - 1)
                CancelButton = button;
            Controls.Add(button);
            right -= 96 + 10;
        }
    }

    internal static void ShowOk(IWin32Window owner, string title, string text, SetupMessageKind kind)
    {
        using var dialog = new SetupMessageDialog(title, text,
            kind == SetupMessageKind.Error ? SystemIcons.Error : SystemIcons.Warning, ("OK", DialogResult.OK));
        dialog.ShowDialog(owner);
    }

    /// <summary>True when the user answers "Да".</summary>
    internal static bool AskYesNo(IWin32Window owner, string title, string text)
    {
        using var dialog = new SetupMessageDialog(title, text, SystemIcons.Question,
            ("Да", DialogResult.Yes), ("Нет", DialogResult.No));
        return dialog.ShowDialog(owner) == DialogResult.Yes;
    }
}

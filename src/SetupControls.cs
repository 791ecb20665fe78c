using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelvoTia;

/// <summary>A flat button whose corners are cut to <see cref="CornerRadius"/>.</summary>
internal sealed class SetupButton : Button
{
    private int _cornerRadius;

    public SetupButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 1;
        UseVisualStyleBackColor = false;
    }

    internal int CornerRadius
    {
        get => _cornerRadius;
        set
        {
            _cornerRadius = value;
            UpdateRegion();
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        UpdateRegion();
    }

    private void UpdateRegion()
    {
        if (_cornerRadius <= 0 || Width <= 0 || Height <= 0) return;
        using var path = UiHelpers.RoundedRectangle(new Rectangle(Point.Empty, Size), _cornerRadius);
        Region = new Region(path);
    }
}

/// <summary>The window's close button: a flat square with a drawn cross.</summary>
internal sealed class CloseGlyphButton : Button
{
    public CloseGlyphButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = SetupTheme.Field;
        Width = 40;
        Cursor = Cursors.Hand;
        AccessibleName = "Закрыть";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var half = Math.Min(Width, Height) / 7;
        var center = new Point(Width / 2, Height / 2);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(SetupTheme.TextSecondary, 1.6F);
        e.Graphics.DrawLine(pen, center.X - half, center.Y - half, center.X + half, center.Y + half);
        e.Graphics.DrawLine(pen, center.X - half, center.Y + half, center.X + half, center.Y - half);
    }
}

/// <summary>The field behind the path box, with a rounded border.</summary>
internal sealed class RoundedFieldPanel : Panel
{
    public RoundedFieldPanel()
    {
        BackColor = SetupTheme.Field;
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = UiHelpers.RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), 6);
        using var pen = new Pen(SetupTheme.Border);
        e.Graphics.DrawPath(pen, path);
    }
}

internal sealed class SetupPathTextBox : TextBox
{
    public SetupPathTextBox()
    {
        BorderStyle = BorderStyle.None;
        BackColor = SetupTheme.Field;
        ForeColor = SetupTheme.TextPrimary;
    }

    internal void PlaceCaretAtEndWithoutSelection() => Select(TextLength, 0);
}

internal sealed class HubAccentCheckBox : CheckBox
{
    public HubAccentCheckBox()
    {
        AutoSize = true;
        ForeColor = SetupTheme.TextPrimary;
        BackColor = SetupTheme.BgDeep;
        Cursor = Cursors.Hand;
    }
}

/// <summary>A thin progress bar: the done part in the accent colour on the field colour.</summary>
internal sealed class HubAccentProgress : ProgressBar
{
    public HubAccentProgress() => SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);

    // ProgressBar does not repaint a user-painted bar when its value changes.
    internal new int Value
    {
        get => base.Value;
        set
        {
            base.Value = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var back = new SolidBrush(SetupTheme.Field);
        using var accent = new SolidBrush(SetupTheme.Accent);
        e.Graphics.FillRectangle(back, ClientRectangle);
        var range = Math.Max(1, Maximum - Minimum);
        e.Graphics.FillRectangle(accent, 0, 0, Width * (Value - Minimum) / range, Height);
    }
}

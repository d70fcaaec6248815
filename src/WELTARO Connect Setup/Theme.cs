/*
 * Holds one dark colour palette and a Segoe UI font helper, plus small WinForms control subclasses
 * that apply those colours in their constructors. Forms built from these pieces share one look
 * without setting colours one by one.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Weltaro.Connect
{
public static class Theme
{
    internal static readonly Color Background = Color.FromArgb(14, 16, 18);
    internal static readonly Color Surface = Color.FromArgb(26, 29, 33);
    public static readonly Color Text = Color.FromArgb(238, 240, 242);
    public static readonly Color Muted = Color.FromArgb(146, 152, 160);
    public static readonly Color Lime = Color.FromArgb(190, 242, 44);

    /// <summary>
    /// Each call creates a new Font object; it is not cached.
    /// </summary>
    public static Font Font(float size, bool bold = false)
    {
        return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
    }

    /// <summary>
    /// A null colour falls back to Theme.Text. AutoSize lets the label fit its text, and the
    /// transparent back shows the parent's colour.
    /// </summary>
    public static Label Label(string text, float size, bool bold = false, Color? color = null)
    {
        return new Label { Text = text, Font = Font(size, bold), ForeColor = color ?? Text, BackColor = Color.Transparent, AutoSize = true };
    }
}

public class BrandForm : Form
{
    public BrandForm()
    {
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10);
        StartPosition = FormStartPosition.CenterScreen;
    }
}

public sealed class BrandMark : Control
{
    public BrandMark() { DoubleBuffered = true; }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Subtracting 1 keeps the right and bottom edges of the circle inside the client area,
        // which ends one pixel before Width and Height.
        int w = Width - 1, h = Height - 1;
        using (var lime = new SolidBrush(Theme.Lime)) e.Graphics.FillEllipse(lime, 0, 0, w, h);
        // The pen is a tenth of the width but never under 2, so w=39 gives 3.9 and w=15 gives 2.
        // The five points, given as fractions of the size, draw a zigzag across the circle in the
        // background colour.
        using (var pen = new Pen(Theme.Background, Math.Max(2, w / 10f)) { LineJoin = LineJoin.Round })
            e.Graphics.DrawLines(pen, new[] { new PointF(w * .22f, h * .32f), new PointF(w * .36f, h * .7f), new PointF(w * .5f, h * .42f), new PointF(w * .64f, h * .7f), new PointF(w * .78f, h * .32f) });
    }
}

public sealed class Card : Panel
{
    public Card() { BackColor = Theme.Surface; }
}

public sealed class Field : Panel
{
    public readonly TextBox Box;

    public Field(string accessibleName)
    {
        BackColor = Theme.Surface;
        // The padding insets the borderless TextBox, so the Surface-coloured panel shows as a
        // frame around the text.
        Padding = new Padding(12, 11, 12, 8);
        Box = new TextBox { AccessibleName = accessibleName, BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Font(11), Dock = DockStyle.Fill };
        Controls.Add(Box);
    }
}

public sealed class ActionButton : Button
{
    bool primary;

    public ActionButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Theme.Muted;
        // Going through the property rather than the field applies the non-primary colours and
        // border at construction.
        Primary = false;
    }

    public bool Primary
    {
        get { return primary; }
        // Primary gives a lime fill, dark text and no border. Otherwise the button has a Surface
        // fill, light text and a 1-pixel border in the Muted colour.
        set { primary = value; BackColor = value ? Theme.Lime : Theme.Surface; ForeColor = value ? Theme.Background : Theme.Text; FlatAppearance.BorderSize = value ? 0 : 1; }
    }
}

public sealed class DarkCombo : ComboBox
{
    public DarkCombo()
    {
        // DropDownList lets the user pick only from the items and blocks free typing.
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
    }
}
}

/*
 * Paints the whole button itself: a filled face, a 3D border and centred single-line text. While
 * it is latched or held down by the mouse, the face is slightly darker, the border sunken and the
 * text nudged one pixel down and right. The mouse handlers only track the held state and repaint,
 * and the Latched setter repaints as well.
 */
namespace ICQReborn;

/// <summary>
/// A button drawn with a raised bevel; drawn pressed while Latched is true (a toggle's on state).
/// </summary>
public class BevelButton : Button
{
    private bool _latched;
    private bool _pressed;

    public bool Latched
    {
        get => _latched;
        set { _latched = value; Invalidate(); }
    }

    public BevelButton()
    {
        // UserPaint with double buffering lets OnPaint draw every pixel without flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = SystemColors.Control;
    }

    protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        bool down = _latched || _pressed;
        var r = ClientRectangle;
        using (var back = new SolidBrush(down ? ControlPaint.Dark(BackColor, 0.05f) : BackColor))
            e.Graphics.FillRectangle(back, r);
        ControlPaint.DrawBorder3D(e.Graphics, r, down ? Border3DStyle.Sunken : Border3DStyle.Raised);
        var text = r;
        if (down) text.Offset(1, 1);
        TextRenderer.DrawText(e.Graphics, Text, Font, text, Enabled ? ForeColor : SystemColors.GrayText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

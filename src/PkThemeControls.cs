/*
 * Dark, owner-drawn WinForms controls: a combo box that passes string items through I18n.T and
 * opens its list from an overlaid arrow button, a numeric box whose own spin buttons are hidden
 * behind two arrow buttons, a slider that maps mouse x positions onto an integer range, and a
 * joystick that turns pointer or arrow-key input into a normalized X/Y direction. Each control
 * keeps its own state and shares nothing with the others but its colours. The slider reports
 * changes through ValueChanged and the joystick through DirectionChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalsaLor {
public sealed class PkComboBox : ComboBox {
    private readonly PkArrow arrow;
    public PkComboBox() {
        BackColor = Color.FromArgb(48,48,53); ForeColor = Color.White; FlatStyle = FlatStyle.Flat;
        DrawMode = DrawMode.OwnerDrawFixed; ItemHeight = 20;
        // Toggling DroppedDown after Focus closes an open list and opens a closed one, so the
        // arrow acts as a switch.
        arrow = new PkArrow { AccessibleName = "Open list" }; arrow.Click += (s,e) => { Focus(); DroppedDown = !DroppedDown; }; Controls.Add(arrow);
        // The bounds are set again on both Resize and HandleCreated so the arrow stays 1 pixel
        // inside the right edge; a 120×24 box puts it at x=97, 22 wide and 22 tall.
        Resize += (s,e) => { arrow.Bounds = new Rectangle(Width - 23, 1, 22, Height - 2); arrow.BringToFront(); };
        HandleCreated += (s,e) => { arrow.Bounds = new Rectangle(Width - 23, 1, 22, Height - 2); arrow.BringToFront(); };
    }
    protected override void OnDrawItem(DrawItemEventArgs e) {
        using (var back = new SolidBrush((e.State & DrawItemState.Selected)!=0 ? Color.FromArgb(83,39,42) : BackColor)) e.Graphics.FillRectangle(back, e.Bounds);
        // Index is -1 when there is nothing to draw, and then only the background is painted. Only
        // string items are translated, so Items keeps the source text and a language switch shows
        // up on the next repaint.
        if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, Items[e.Index] is string ? I18n.T(GetItemText(Items[e.Index])) : GetItemText(Items[e.Index]), Font, e.Bounds, ForeColor, TextFormatFlags.VerticalCenter);
    }
}
public sealed class PkNumeric : NumericUpDown {
    private Panel arrows; private Button up, down;
    public PkNumeric() {
        BackColor = Color.FromArgb(48,48,53); ForeColor = Color.White; BorderStyle = BorderStyle.FixedSingle;
        arrows = new Panel { BackColor = BackColor };
        // Each button clamps the step itself, so with Maximum 10 and Increment 1 a press at 9.5
        // lands on 10 instead of making the Value setter throw.
        up = Arrow("▴", () => { if (Value < Maximum) Value = Math.Min(Maximum, Value + Increment); });
        down = Arrow("▾", () => { if (Value > Minimum) Value = Math.Max(Minimum, Value - Increment); });
        arrows.Controls.Add(up); arrows.Controls.Add(down); Controls.Add(arrows);
        Layout += (s,e) => Arrange(); Arrange();
    }
    private Button Arrow(string text, Action action) {
        var b = new PkArrow { Up = text == "▴", AccessibleName = text == "▴" ? "Increase" : "Decrease" };
        b.Click += (s,e) => action();
        return b;
    }
    private void Arrange() {
        if (arrows == null) return;
        // Every native child except the arrow panel is handled: the edit box takes the dark
        // colours and anything else, such as the built-in spin buttons, is hidden.
        foreach (Control c in Controls) if (!ReferenceEquals(c,arrows)) { if (c is TextBox) { c.BackColor = BackColor; c.ForeColor = ForeColor; } else c.Visible = false; }
        // Height-2 is split between the two buttons, and the lower one gets the odd pixel: at
        // height 25 the up button is 11 tall and the down button 12.
        arrows.Bounds = new Rectangle(Width - 21, 0, 19, Height - 2); up.Bounds = new Rectangle(0,0,19,(Height-2)/2);
        down.Bounds = new Rectangle(0,(Height-2)/2,19,(Height-2+1)/2); arrows.BringToFront();
    }
}
public sealed class PkSlider : Control {
    /// <summary>
    /// These are plain fields, and only the Value setter clamps, so changing Minimum or Maximum
    /// leaves an out-of-range stored value until the next set.
    /// </summary>
    public int Minimum = 1, Maximum = 10, TickFrequency = 1;
    private int value = 3; private bool dragging;
    public event EventHandler ValueChanged;
    /// <summary>
    /// Inside the setter, value is the incoming argument and this.value is the field. Because of
    /// the early return, ValueChanged fires only on a real change, so pressing Right at Maximum
    /// raises nothing.
    /// </summary>
    public int Value { get { return value; } set { int v = Math.Max(Minimum, Math.Min(Maximum, value)); if (this.value == v) return; this.value = v; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); } }
    public PkSlider() { DoubleBuffered = true; TabStop = true; Cursor = Cursors.Hand; BackColor = Theme.Bg; }
    /// <summary>
    /// The track runs from x=12 to Width-12, and Math.Max keeps narrow widths from dividing by
    /// zero. With Width 224, range 1..10 and x=112, the fraction is 0.5 and 9*0.5=4.5 rounds to
    /// even 4, giving Value 5.
    /// </summary>
    private void MoveValue(int x) { Value = Minimum + (int)Math.Round((Maximum-Minimum) * Math.Max(0, Math.Min(1, (x-12.0)/Math.Max(1,Width-24)))); }
    /// <summary>
    /// Capture keeps MouseMove arriving while a drag leaves the control.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Focus(); dragging = true; Capture = true; MoveValue(e.X); } }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (dragging) MoveValue(e.X); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) { Value -= 1; e.Handled = true; }
        if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) { Value += 1; e.Handled = true; }
        // Home and End leave Handled unset, unlike the arrow keys.
        if (e.KeyCode == Keys.Home) Value = Minimum;
        if (e.KeyCode == Keys.End) Value = Maximum;
    }
    /// <summary>
    /// Without this the arrow keys would move focus instead of reaching OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys key) { if (key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down) return true; return base.IsInputKey(key); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        float y = Height / 2f;
        // Inverse of MoveValue: for Value 5 in 1..10 on Width 224, the thumb sits at 12+200*4/9 ≈
        // 100.9.
        float p = 12 + (float)(Width - 24) * (Value - Minimum) / Math.Max(1, Maximum - Minimum);
        using (var inactive = new Pen(Color.FromArgb(66,66,72), 4)) g.DrawLine(inactive, 12, y, Width - 12, y);
        using (var accent = new Pen(Theme.Accent, 4)) g.DrawLine(accent, 12, y, p, y);
        using (var brush = new SolidBrush(Theme.Accent)) g.FillEllipse(brush, p - 8, y - 8, 16, 16);
        using (var center = new SolidBrush(Color.White)) g.FillEllipse(center, p - 3, y - 3, 6, 6);
    }
}
public sealed class PtzJoystick : Control {
    public event Action DirectionChanged;
    public double X, Y; public bool Held; private PointF knob;
    public PtzJoystick() { DoubleBuffered = true; TabStop = true; Cursor = Cursors.Hand; AccessibleName = "PTZ Joystick"; Size = new Size(240,240); BackColor = Theme.Bg; }
    private void Set(Point p) {
        // r is 35% of the shorter side, and y is flipped so that up is positive.
        float r = Math.Min(Width, Height) * 0.35f; double x = (p.X-Width/2f)/r, y = (Height/2f-p.Y)/r; double d = Math.Sqrt(x*x+y*y);
        // Points past r are scaled back to unit length with their direction kept; anything within
        // 0.13 of the centre snaps to zero. On a 240 control r=84, so a click at (204,120) gives
        // X=1, Y=0.
        if (d > 1) { x /= d; y /= d; } if (d < 0.13) { x = 0; y = 0; }
        // The knob is drawn at 70% of r. DirectionChanged fires on every Set, even when X and Y
        // did not change.
        X = x; Y = y; knob = new PointF((float)(x * r * .7), (float)(-y * r * .7)); Invalidate(); if (DirectionChanged != null) DirectionChanged();
    }
    /// <summary>
    /// was is true only if something was active, so releasing an idle stick raises no event. Held
    /// is cleared before Capture=false, so the capture-lost handler does not call Release again.
    /// </summary>
    public void Release() { bool was = Held || X != 0 || Y != 0; Held = false; X = Y = 0; knob = PointF.Empty; Capture = false; Invalidate(); if (was && DirectionChanged != null) DirectionChanged(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; Focus(); Held = true; Capture = true; Set(e.Location); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Held) Set(e.Location); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Release(); }
    /// <summary>
    /// Losing capture while held, for example to another window, returns the stick to neutral.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture && Held) Release(); }
    protected override bool IsInputKey(Keys key) { if (key == Keys.Up || key == Keys.Down || key == Keys.Left || key == Keys.Right) return true; return base.IsInputKey(key); }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e); int x = e.KeyCode == Keys.Left ? -1 : e.KeyCode == Keys.Right ? 1 : 0; int y = e.KeyCode == Keys.Up ? 1 : e.KeyCode == Keys.Down ? -1 : 0;
        // A key stands for a point a third of the size from the centre: Right on 240 gives
        // (200,120), so X=80/84≈0.95. One key sets only one axis.
        if (x != 0 || y != 0) { Held = true; Set(new Point(Width / 2 + x * Width / 3, Height / 2 - y * Height / 3)); e.Handled = true; }
        else if (e.KeyCode == Keys.Space) { Release(); e.Handled = true; }
    }
    /// <summary>
    /// Any key release, not just an arrow key, returns the stick to neutral.
    /// </summary>
    protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); Release(); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        float cx = Width / 2f, cy = Height / 2f, ro = Math.Min(Width, Height) * .44f;
        using (var b = new SolidBrush(Color.FromArgb(29,29,33))) g.FillEllipse(b, cx-ro, cy-ro, ro*2, ro*2);
        using (var pen = new Pen(Color.FromArgb(65,65,72),1)) { g.DrawEllipse(pen, cx-ro, cy-ro, ro*2, ro*2); g.DrawEllipse(pen, cx-ro*.7f,cy-ro*.7f,ro*1.4f,ro*1.4f); g.DrawLine(pen, cx-ro*.55f, cy, cx+ro*.55f, cy); g.DrawLine(pen, cx, cy-ro*.55f, cx, cy+ro*.55f); }
        // s=-1 draws the top and left chevrons and s=1 the bottom and right ones, each at 78% of
        // ro.
        using (var tick = new Pen(Theme.Muted,2)) foreach (int s in new[]{-1,1}) { g.DrawLines(tick,new PointF[]{new PointF(cx-5,cy+s*ro*.78f-s*4),new PointF(cx,cy+s*ro*.78f),new PointF(cx+5,cy+s*ro*.78f-s*4)}); g.DrawLines(tick,new PointF[]{new PointF(cx+s*ro*.78f-s*4,cy-5),new PointF(cx+s*ro*.78f,cy),new PointF(cx+s*ro*.78f-s*4,cy+5)}); }
        // The shadow is a 60-pixel circle sitting 4 pixels lower than the 58-pixel knob.
        using (var shadow = new SolidBrush(Color.FromArgb(80,0,0,0))) g.FillEllipse(shadow, cx + knob.X - 30, cy + knob.Y - 26, 60, 60);
        using (var b = new SolidBrush(Held?Theme.Accent:Color.FromArgb(57,57,64))) g.FillEllipse(b, cx + knob.X - 29, cy + knob.Y - 29, 58, 58);
        using (var border = new Pen(Theme.Accent, 2)) g.DrawEllipse(border, cx + knob.X - 29, cy + knob.Y - 29, 58, 58);
        using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, cx + knob.X - 3, cy + knob.Y - 3, 6, 6);
    }
}
}

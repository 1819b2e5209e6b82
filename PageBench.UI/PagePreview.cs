/*
 * Shows a page bitmap inside the control and turns left-button clicks or drags on it into
 * positions given as fractions of the picture's width and height. Fit works out where the picture
 * sits, and both painting and ToFraction use it, so what is drawn and what is reported stay in
 * step. Mode picks the interaction: Point raises PointPicked on a press, while Rectangle tracks a
 * captured drag, draws a translucent overlay and raises RectPicked on release.
 */
namespace PageBench.UI;

internal enum PickMode { None, Point, Rectangle }

/// <summary>Rendered page with letterboxing. Coordinates reported as fractions, never pixels.</summary>
internal sealed class PagePreview : Control
{
    /// <summary>
    /// Owned by the control: a replaced picture is disposed, and so is the last one at disposal, so
    /// callers must not keep using a bitmap after handing it over.
    /// </summary>
    private Bitmap? _picture;

    /// <summary>Shown centred on the canvas while there is no picture.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string EmptyText { get; set; } = "";
    private PickMode _mode;
    private Point? _dragStart, _dragNow;

    public event Action<double, double>? PointPicked;
    public event Action<double, double, double, double>? RectPicked;

    public PagePreview()
    {
        // Double buffering stops repaints during a drag from flickering, and ResizeRedraw is
        // needed because Fit depends on the client size.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Color.FromArgb(229, 231, 235);
        TabStop = false;
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Bitmap? Picture
    { get => _picture; set { _picture?.Dispose(); _picture = value; Invalidate(); } }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public PickMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            // Drops any drag in progress so a rectangle started in one mode cannot finish after a
            // switch.
            _dragStart = _dragNow = null;
            Cursor = value == PickMode.None ? Cursors.Default : Cursors.Cross;
            Invalidate();
        }
    }

    private RectangleF Fit()
    {
        if (_picture is null) return RectangleF.Empty;
        // Places the picture within the client area less an 8-pixel margin per side, treating the
        // offsets as relative to that inset area and adding 8 back; a 400×300 client gives a
        // 384×284 area.
        var (x, y, w, h) = Core.Workbench.PageGeometry.FitInside(
            ClientSize.Width - 16, ClientSize.Height - 16, _picture.Width, _picture.Height);
        return new RectangleF((float)x + 8, (float)y + 8, (float)w, (float)h);
    }

    private (double X, double Y)? ToFraction(Point p)
    {
        var f = Fit();
        // Null when there is no picture, because Fit then returns an empty rectangle. Margin
        // points clamp to the edge: with f.X = 8 and width 200, x = 108 gives 0.5 and x = 2 gives
        // 0.
        if (f.Width <= 0) return null;
        return (Math.Clamp((p.X - f.X) / f.Width, 0f, 1f),
                Math.Clamp((p.Y - f.Y) / f.Height, 0f, 1f));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (_picture is null)
        {
            if (EmptyText.Length > 0)
                TextRenderer.DrawText(g, EmptyText, Font, ClientRectangle,
                    Color.FromArgb(75, 85, 99),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.WordBreak);
            return;
        }
        var f = Fit();
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(_picture, f);
        g.DrawRectangle(Pens.Gray, f.X, f.Y, f.Width, f.Height);
        if (_mode == PickMode.Rectangle && _dragStart is { } a && _dragNow is { } b)
        {
            var r = new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                  Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
            using var fill = new SolidBrush(Color.FromArgb(70, 255, 235, 59));
            g.FillRectangle(fill, r);
            g.DrawRectangle(Pens.Goldenrod, r);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button is not MouseButtons.Left || _picture is null) return;
        if (_mode == PickMode.Point
            && ToFraction(e.Location) is { } pt)
            PointPicked?.Invoke(pt.X, pt.Y);
        else if (_mode == PickMode.Rectangle)
        {
            // Both points start equal, so the overlay is empty until the mouse moves; capture
            // keeps mouse-up arriving even when released outside the control.
            _dragStart = _dragNow = e.Location;
            Capture = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_mode == PickMode.Rectangle && _dragStart is not null)
        {
            _dragNow = e.Location;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_mode != PickMode.Rectangle || _dragStart is not { } a) return;
        Capture = false;
        var b = e.Location;
        _dragStart = _dragNow = null;
        Invalidate();
        if (Math.Abs(a.X - b.X) < 4 || Math.Abs(a.Y - b.Y) < 4) return; // treat as a stray click
        // Corners arrive as press point then release point, unsorted, so the first pair can lie
        // right of or below the second.
        if (ToFraction(a) is { } p && ToFraction(b) is { } q)
            RectPicked?.Invoke(p.X, p.Y, q.X, q.Y);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _picture?.Dispose();
        base.Dispose(disposing);
    }
}

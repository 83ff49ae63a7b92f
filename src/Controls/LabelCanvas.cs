/*
 * Draws a label design scaled to fit the control, then overlays item outlines, an optional fold
 * line, alignment guides and eight grips around the selected item, and lets the mouse select, move
 * and resize items in label units. A mouse press calls Begin, which finds a grip or item and
 * records the start point and the item's original rect. Each mouse move calls Drag, which turns
 * the pixel offset into label units, snaps and rounds it, and writes Selected.Rect. Release or
 * loss of capture calls End. The _handle field holds the drag state for all three steps: -1 when
 * idle, 0 to 7 for a grip and 8 for a move.
 */
using RetroFluxer.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RetroFluxer.Controls;

/// <summary>تصميم الملصق. النقر يختار عنصراً، والسحب من الداخل يحرّكه،
/// ومن المقابض يغيّر حجمه</summary>
public sealed class LabelCanvas : FrameworkElement
{
    /// <summary>
    /// Fold is a vertical position in label units. The fold line is drawn, and used as a snap
    /// target, only when Fold is above zero.
    /// </summary>
    public double Fold;
    public LabelItem? Selected;

    /// <summary>نصف قطر اللمس حول كل مقبض</summary>
    const double Grip = 8;

    /// <summary>
    /// _start and _rect hold the press point and the item's rect when the drag began. Every move is
    /// measured from them, so rounding does not build up over many mouse moves.
    /// </summary>
    Point _start;
    Rect _rect;
    bool _moved;
    /// <summary>
    /// These hold the positions, in label units, of the guide lines drawn while snapping. They are
    /// null when nothing snapped.
    /// </summary>
    double? _guideX, _guideY;

    /// <summary>انتقل التحديد إلى عنصر آخر</summary>
    public event Action? Picked;

    /// <summary>سيبدأ التعديل: للتراجع قبل أول تغيير</summary>
    public event Action? Changing;

    /// <summary>تغيّر الموقع أو الحجم</summary>
    public event Action? Changed;

    /// <summary>نقر مزدوج على عنصر</summary>
    public event Action? DoubleClicked;

    /// <summary>
    /// Builds each pen from a colour string and freezes it, so the static pens can be shared by
    /// every instance.
    /// </summary>
    static Pen Make(string c, double w, bool dash = false)
    {
        var p = new Pen((Brush)new BrushConverter().ConvertFromString(c)!, w);
        p.DashStyle = dash ? new DashStyle([3, 3], 0) : DashStyles.Solid;
        p.Freeze();
        return p;
    }

    static readonly Pen Guide = Make("#E0409A", 1);    // خط المحاذاة
    static readonly Pen Edge = Make("#5B6CFF", 1.5);   // إطار المحدد
    static readonly Pen Soft = Make("#A8B0C0", 1, true);
    static readonly Pen FoldPen = Make("#FF9500", 2, true);

    public LabelDesign Design = new() { Width = 70, Height = 50 };
    public DiskLabel Sample = new();

    /// <summary>
    /// The control takes focus when clicked, shows no focus rectangle, and clips anything drawn
    /// outside its bounds.
    /// </summary>
    public LabelCanvas()
    {
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
    }

    /// <summary>عامل التكبير لملاءمة الملصق</summary>
    double Zoom => Math.Max(0.5, Math.Min(
        (ActualWidth - 40) / Design.Width, (ActualHeight - 40) / Design.Height));

    /// <summary>إزاحة رسم الملصق داخل المساحة</summary>
    Point Origin => new((ActualWidth - Design.Width * Zoom) / 2,
        (ActualHeight - Design.Height * Zoom) / 2);

    internal Point ToScreen(Point mm) =>
        new Point(Origin.X + mm.X * Zoom, Origin.Y + mm.Y * Zoom);

    Point ToMm(Point p) => new((p.X - Origin.X) / Zoom, (p.Y - Origin.Y) / Zoom);

    Rect ToScreen(Rect r) => new(ToScreen(r.TopLeft), ToScreen(r.BottomRight));

    protected override void OnRender(DrawingContext dc)
    {
        // The transparent fill makes the whole area hit-testable, so presses on empty space still
        // reach this element and can clear the selection.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        // Below 60 pixels there is too little room to draw, so only the hit-test fill is painted.
        if (ActualWidth < 60 || ActualHeight < 60) return;

        var board = ToScreen(new Rect(0, 0, Design.Width, Design.Height));
        dc.DrawRectangle(Brushes.White, Soft, board);

        // رسم الملصق نفسه في إطاره
        dc.PushTransform(new TranslateTransform(Origin.X, Origin.Y));
        // The scale is pushed after the translate, so label units are scaled first and then
        // shifted to Origin. This matches ToScreen. The two Pop calls undo both transforms.
        dc.PushTransform(new ScaleTransform(Zoom, Zoom));
        LabelSheet.Design(dc, Design, Sample, true);
        dc.Pop(); dc.Pop();

        // المناطق القابلة للسحب
        foreach (var item in Design.Items)
        {
            // Dashed outlines are drawn only for unselected items whose Kind is None. The selected
            // item gets the solid frame below.
            if (item == Selected || item.Kind != LabelItemKind.None) continue;
            dc.DrawRectangle(null, Soft, ToScreen(item.Rect));
        }

        if (Fold > 0)
            dc.DrawLine(FoldPen, ToScreen(new Point(0, Fold)) - new Vector(18, 0),
                ToScreen(new Point(Design.Width, Fold)) + new Vector(18, 0));

        if (_guideX is { } gx)
            dc.DrawLine(Guide, new Point(ToScreen(new Point(gx, 0)).X, board.Top - 10),
                new Point(ToScreen(new Point(gx, 0)).X, board.Bottom + 10));
        if (_guideY is { } gy)
            dc.DrawLine(Guide, new Point(board.Left - 10, ToScreen(new Point(0, gy)).Y),
                new Point(board.Right + 10, ToScreen(new Point(0, gy)).Y));

        if (Selected == null) return;
        var r = ToScreen(Selected.Rect);
        dc.DrawRectangle(null, Edge, r);
        for (int i = 0; i < 8; i++)
        {
            var p = GripAt(r, i);
            dc.DrawRectangle(Brushes.White, Edge, new Rect(p.X - 4, p.Y - 4, 8, 8));
        }
    }

    /// <summary>موقع كل مقبض: 0..7 حول الإطار</summary>
    static Point GripAt(Rect r, int i) => i switch
    {
        0 => r.TopLeft,
        1 => new(r.X + r.Width / 2, r.Y),
        2 => r.TopRight,
        3 => new(r.Right, r.Y + r.Height / 2),
        4 => r.BottomRight,
        5 => new(r.X + r.Width / 2, r.Bottom),
        6 => r.BottomLeft,
        _ => new(r.X, r.Y + r.Height / 2),
    };

    /// <summary>المقبض تحت المؤشر أم -1 إن لم يكن على مقبض</summary>
    int HandleAt(Point p)
    {
        if (Selected == null) return -1;
        var r = ToScreen(Selected.Rect);
        // الزوايا أولاً لأنها أصغر ونلتقطها قبل جوارها
        foreach (int i in new[] { 4, 2, 6, 0, 3, 5, 1, 7 })
        {
            var g = GripAt(r, i) - p;
            if (Math.Abs(g.X) <= Grip && Math.Abs(g.Y) <= Grip) return i;
        }
        return -1;
    }

    /// <summary>العنصر الذي يقع تحت النقطة، الأعلى أولاً، ثم بهامش صغير حوله</summary>
    LabelItem? ItemAt(Point p)
    {
        // The search runs from the end of the list. An exact hit wins first, and only then is a
        // 4-pixel margin tried, so that very thin items can still be grabbed.
        return Pick(0) ?? Pick(4);

        LabelItem? Pick(double tolerance)
        {
            for (int i = Design.Items.Count - 1; i >= 0; i--)
            {
                var r = ToScreen(Design.Items[i].Rect);
                r.Inflate(tolerance, tolerance);
                if (r.Contains(p)) return Design.Items[i];
            }
            return null;
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        // A double click calls End to stop any drag that the first click of the pair started.
        if (e.ClickCount == 2 && ItemAt(e.GetPosition(this)) != null)
        {
            End();
            DoubleClicked?.Invoke();
            e.Handled = true;
            return;
        }
        // The mouse is captured only when Begin grabbed something, so moves outside the control
        // keep driving the drag.
        if (Begin(e.GetPosition(this))) CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // Holding Alt turns off snapping while dragging.
        if (_handle >= 0) { Drag(p, !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)); return; }
        Cursor = HandleAt(p) switch
        {
            0 or 4 => Cursors.SizeNWSE,
            2 or 6 => Cursors.SizeNESW,
            1 or 5 => Cursors.SizeNS,
            3 or 7 => Cursors.SizeWE,
            _ => ItemAt(p) != null ? Cursors.SizeAll : null,
        };
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => End();

    protected override void OnLostMouseCapture(MouseEventArgs e) => End();

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
        => InvalidateVisual();

    /// <summary>
    /// -1 means no drag, 0 to 7 means the grip numbered as in GripAt, and 8 means moving the whole
    /// item.
    /// </summary>
    int _handle = -1;

    /// <summary>يبدأ السحب من نقطة: مقبض أو داخل عنصر. يعيد هل أُمسك بشيء</summary>
    internal bool Begin(Point p)
    {
        int h = HandleAt(p);
        if (h < 0)
        {
            var item = ItemAt(p);
            // انتقال التحديد إلى عنصر آخر بالنقر عليه
            if (item != Selected)
            {
                // Clicking empty space sets Selected to null and still fires Picked.
                Selected = item;
                Picked?.Invoke();
                InvalidateVisual();
            }
            if (item == null) return false;      // خارج العناصر
            h = 8;                               // الداخل: تحريك
        }
        // Selected is non-null here, because a grip is found only when something is selected, and
        // otherwise item was just assigned to it.
        _handle = h; _start = p; _rect = Selected!.Rect; _moved = false;
        return true;
    }

    /// <summary>يتابع سحباً بدأ بـ Begin، مع الالتقاط إن طُلب</summary>
    internal void Drag(Point p, bool snap)
    {
        if (Selected == null || _handle < 0) return;
        var d = p - _start;
        if (!_moved)
        {
            // عتبة لمسية: لا يُعتبر النقر سحباً
            if (Math.Abs(d.X) < 3 && Math.Abs(d.Y) < 3) return;
            _moved = true;
            Changing?.Invoke();
        }
        // For example, a 43-pixel move at Zoom 4.3 becomes 10 label units.
        double dx = d.X / Zoom, dy = d.Y / Zoom;
        double l = _rect.Left, t = _rect.Top, right = _rect.Right, b = _rect.Bottom;
        _guideX = _guideY = null;
        if (_handle == 8)
        {
            // أقرب محاذاة والخط المرسوم عند الالتصاق
            double sx = Snap(snap, true, out _guideX, l + dx, right + dx, (l + right) / 2 + dx);
            double sy = Snap(snap, false, out _guideY, t + dy, b + dy, (t + b) / 2 + dy);
            Selected.Rect = new Rect(Round(l + dx + sx), Round(t + dy + sy), _rect.Width, _rect.Height);
        }
        else
        {
            // Each grip moves the sides it touches. For example, corner 0 moves left and top, and
            // side grip 3 moves only the right edge.
            bool left = _handle is 0 or 6 or 7, right2 = _handle is 2 or 3 or 4;
            bool top = _handle is 0 or 1 or 2, bottom = _handle is 4 or 5 or 6;
            // Each edge stays at least 0.3 from the opposite one. For example, dragging the left
            // edge past a right edge at 20 stops it at 19.7.
            if (left) l = Math.Min(right - 0.3, Round(l + dx + Snap(snap, true, out _guideX, l + dx)));
            if (right2) right = Math.Max(l + 0.3, Round(right + dx + Snap(snap, true, out _guideX, right + dx)));
            if (top) t = Math.Min(b - 0.3, Round(t + dy + Snap(snap, false, out _guideY, t + dy)));
            if (bottom) b = Math.Max(t + 0.3, Round(b + dy + Snap(snap, false, out _guideY, b + dy)));

            // صورة مقفلة النسبة من جوانب عدة: يُكمَل الارتفاع من العرض لا العكس
            if (Selected is { Kind: LabelItemKind.Image, Fill: false, Image: not null }
                && (left || right2) && (top || bottom))
            {
                // The height follows the new width in the original aspect ratio. For example, a
                // 20×10 rect widened to 30 gets a height of 15. Top grips keep the bottom fixed;
                // the others keep the top fixed. The vertical guide is cleared because the
                // vertical snap was overridden.
                double h = (right - l) * _rect.Height / _rect.Width;
                if (top) t = b - h; else b = t + h;
                _guideY = null;
            }

            Selected.Rect = new Rect(new Point(l, t), new Point(right, b));
        }
        Changed?.Invoke();
        InvalidateVisual();
    }

    /// <summary>يُنهي السحب الحالي</summary>
    internal void End()
    {
        // The early return makes repeated calls harmless. ReleaseMouseCapture raises
        // OnLostMouseCapture, which calls End again and returns here.
        if (_handle < 0) return;
        _handle = -1;
        _guideX = _guideY = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        InvalidateVisual();
    }

    /// <summary>
    /// Positions are kept to one decimal place.
    /// </summary>
    static double Round(double v) => Math.Round(v, 1);

    /// <summary>إزاحة تلتقط أقرب حدّ ضمن العتبة. الحدود المرشحة: حدود الملصق
    /// ومنتصفه وخط الطية ومنتصف ما تحته وحواف العناصر الأخرى ومراكزها.
    /// ترجع الإزاحة والخط الذي التقطت</summary>
    double Snap(bool enabled, bool horizontal, out double? guide, params double[] edges)
    {
        guide = null;
        if (!enabled) return 0;
        double w = horizontal ? Design.Width : Design.Height;
        // The 6-pixel reach is converted to label units, so at Zoom 4 it is 1.5. Because the
        // comparison is strict, the first target found keeps any tie.
        double best = 6.0 / Zoom, result = 0;   // ست بكسلات على الشاشة
        var targets = new List<double> { 0, w / 2, w };
        // The fold and the midpoint below it are added only for vertical snapping.
        if (!horizontal && Fold > 0) { targets.Add(Fold); targets.Add((Fold + w) / 2); }
        foreach (var item in Design.Items)
        {
            if (item == Selected) continue;
            targets.AddRange(horizontal
                ? new[] { item.X, item.X + item.W / 2, item.X + item.W }
                : new[] { item.Y, item.Y + item.H / 2, item.Y + item.H });
        }
        foreach (double e in edges)
            foreach (double tgt in targets)
                if (Math.Abs(tgt - e) < best) { best = Math.Abs(tgt - e); result = tgt - e; guide = tgt; }
        return result;
    }
}

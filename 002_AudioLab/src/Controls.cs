/*
 * Four WPF elements that draw themselves entirely in OnRender, taking colours from the palette in
 * P and drawing nothing when the element is too small. The interactive ones keep their state in
 * dependency properties registered with AffectsRender, so any change, whether from code, animation
 * or mouse input, triggers a redraw. Mouse handlers change those properties and then raise the
 * control's own event. ToggleSwitch turns IsOn into an animated 0 to 1 Knob position. GainKnob and
 * HSlider clamp input to their ranges. WaveformView draws a fixed ring of recent values that
 * callers feed through Push.
 */
namespace AudioLab
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    /// <summary>A stylish toggle switch with smooth motion.</summary>
    public sealed class ToggleSwitch : PaletteElement
    {
        /// <summary>
        /// Raised only after a mouse click has flipped IsOn; setting IsOn or calling SetState from
        /// code does not raise it.
        /// </summary>
        public event EventHandler Toggled;
        /// <summary>
        /// Rendering never reads IsOn directly: its change callback drives Knob, and that value is
        /// what OnRender draws.
        /// </summary>
        public static readonly DependencyProperty IsOnProperty =
            DependencyProperty.Register("IsOn", typeof(bool), typeof(ToggleSwitch),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender,
                    OnIsOnChanged));

        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }

        /// <summary>
        /// The handle position, 0 for off and 1 for on, normally written only by OnIsOnChanged;
        /// OnRender clamps values outside 0..1 before drawing.
        /// </summary>
        public static readonly DependencyProperty KnobProperty =
            DependencyProperty.Register("Knob", typeof(double), typeof(ToggleSwitch),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Knob
        {
            get { return (double)GetValue(KnobProperty); }
            set { SetValue(KnobProperty, value); }
        }

        /// <summary>
        /// True only while SetState is assigning IsOn, so the change callback can tell a request to
        /// jump apart from an ordinary change that should animate.
        /// </summary>
        private bool _instant;

        public ToggleSwitch() { Cursor = Cursors.Hand; }

        /// <summary>Set the state, optionally without animating.</summary>
        public void SetState(bool on, bool animate)
        {
            _instant = !animate;
            // The finally resets the flag even if the assignment throws, so later changes animate
            // again; if on already equals IsOn, no change callback runs and Knob is left as it is.
            try { IsOn = on; }
            finally { _instant = false; }
        }

        private static void OnIsOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ToggleSwitch ts = (ToggleSwitch)d;
            if (ts._instant)
            {
                // An active animation overrides a local value, so it must be removed first;
                // otherwise SetValue would be hidden and the knob would keep moving toward the old
                // target.
                ts.BeginAnimation(KnobProperty, null);
                ts.SetValue(KnobProperty, (bool)e.NewValue ? 1.0 : 0.0);
                return;
            }
            double target = (bool)e.NewValue ? 1.0 : 0.0;
            // With only a target and a duration, the animation starts from the current animated
            // Knob value, so toggling again mid-motion reverses smoothly from where the handle is.
            DoubleAnimation anim = new DoubleAnimation(target, TimeSpan.FromMilliseconds(170));
            anim.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            ts.BeginAnimation(KnobProperty, anim);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Goes through OnIsOnChanged like any other change, so a click always animates.
            IsOn = !IsOn;
            EventHandler h = Toggled;
            if (h != null) h(this, EventArgs.Empty);
            e.Handled = true;
        }

        protected override void OnRender(DrawingContext dc)
        {
            Palette pal = P;
            double w = ActualWidth, h = ActualHeight;
            if (w < 8 || h < 8) return;

            double r = h / 2.0;
            Rect track = new Rect(0, 0, w, h);
            double k = Knob;
            if (k < 0) k = 0; if (k > 1) k = 1;

            Brush trackFill;
            // Knob at or below 0.01 counts as off and uses the flat track brush; otherwise the
            // gradient alpha is 120 + 135k, for example 187 at k = 0.5 and 255 at k = 1.
            if (k > 0.01)
            {
                LinearGradientBrush on = new LinearGradientBrush();
                on.StartPoint = new Point(0, 0); on.EndPoint = new Point(1, 0);
                byte alpha = (byte)(120 + 135 * k);
                on.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, pal.Accent.R, pal.Accent.G, pal.Accent.B), 0));
                on.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, pal.Accent2.R, pal.Accent2.G, pal.Accent2.B), 1));
                on.Freeze();
                trackFill = on;
                // soft outer glow
                dc.DrawRoundedRectangle(Ui.Alpha(pal.Accent, (byte)(40 + 40 * k)), null,
                    new Rect(-2, -2, w + 4, h + 4), r + 2, r + 2);
            }
            else
            {
                trackFill = Palette.B(pal.Track);
            }
            dc.DrawRoundedRectangle(trackFill, new Pen(Palette.B(pal.CardBorder), 1), track, r, r);

            // knob
            double knobDiameter = h - 6;
            // The handle diameter is h - 6, leaving a 3 px margin, and it travels w - h. For w =
            // 44 and h = 24 the diameter is 18 and the centre moves from 12 to 32, keeping 3 px
            // clear of each end.
            double travel = w - h;
            double cx = 3 + knobDiameter / 2 + travel * k;
            Point kc = new Point(cx, h / 2);
            dc.DrawEllipse(Brushes.White, null, kc, knobDiameter / 2, knobDiameter / 2);
        }
    }

    /// <summary>A drawn, custom rotary gain knob with tick marks and a value readout.</summary>
    public sealed class GainKnob : PaletteElement
    {
        /// <summary>
        /// Drag state; _lastY holds the previous pointer Y, so each move applies only the change
        /// since the last event.
        /// </summary>
        private bool _dragging;
        private double _lastY;
        public event EventHandler ValueChanged;

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(GainKnob),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Gain in dB. Only mouse input clamps it to 0..Maximum; a value set from code is stored as
        /// given and is clamped only for drawing the ticks and pointer.
        /// </summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(GainKnob),
                new FrameworkPropertyMetadata(24.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public GainKnob()
        {
            Cursor = Cursors.SizeNS;
            SnapsToDevicePixels = true;
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _dragging = true;
            _lastY = e.GetPosition(this).Y;
            // Capture keeps move and release events arriving after the pointer leaves the knob, so
            // a drag can continue beyond its bounds.
            CaptureMouse();
            e.Handled = true;
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _dragging = false;
            ReleaseMouseCapture();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            double y = e.GetPosition(this).Y;
            // Screen Y grows downward, so moving up gives a positive dy and raises the gain;
            // dragging up 20 px adds 20 × 0.15 = 3 dB.
            double dy = _lastY - y;
            _lastY = y;
            double step = 0.15; // dB per pixel
            double v = Value + dy * step;
            // The lower bound is always 0, whatever Maximum is, and ValueChanged still fires when
            // clamping leaves the value unchanged.
            if (v < 0) v = 0; if (v > Maximum) v = Maximum;
            Value = v;
            EventHandler h = ValueChanged;
            if (h != null) h(this, EventArgs.Empty);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event moves exactly 1 dB up or down, whatever the size of Delta.
            double v = Value + (e.Delta > 0 ? 1 : -1);
            if (v < 0) v = 0; if (v > Maximum) v = Maximum;
            Value = v;
            EventHandler h = ValueChanged;
            if (h != null) h(this, EventArgs.Empty);
            e.Handled = true;
        }

        protected override void OnRender(DrawingContext dc)
        {
            Palette pal = P;
            double w = ActualWidth, h = ActualHeight;
            if (w < 8 || h < 8) return;

            double size = Math.Min(w, h);
            Point center = new Point(w / 2, h / 2);
            double radius = size / 2 - 4;

            // ticks
            const int ticks = 40;
            double span = 270;
            // Fraction of full scale, held in 0..1; a Maximum of zero or below gives 0 and avoids
            // a division by zero. Value 12 with Maximum 24 gives 0.5.
            double norm = Maximum <= 0 ? 0 : Math.Max(0, Math.Min(1, Value / Maximum));
            // Draws 41 ticks, 0 to 40 inclusive, across 270 degrees starting at 135, with every
            // fifth tick longer and thicker. A tick is lit when its fraction is at most norm, so
            // at norm 0.5 ticks 0 through 20 are lit.
            for (int i = 0; i <= ticks; i++)
            {
                double f = (double)i / ticks;
                double ang = 135 + span * f;
                bool major = i % 5 == 0;
                double len = major ? 9 : 5;
                Point p1 = PointOn(center, radius - len, ang);
                Point p2 = PointOn(center, radius, ang);
                Brush tb = (f <= norm) ? Palette.B(pal.Accent2) : Palette.B(Color.FromArgb((byte)(pal.IsDark ? 70 : 90), 255, 255, 255));
                dc.DrawLine(RoundPen(tb, major ? 1.8 : 1.1), p1, p2);
            }

            // inner dial
            double ir = size * 0.30;
            RadialGradientBrush dial = new RadialGradientBrush();
            dial.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(pal.IsDark ? 52 : 250), 255, 255, 255), 0));
            dial.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(pal.IsDark ? 18 : 210), 255, 255, 255), 1));
            dial.Freeze();
            dc.DrawEllipse(dial, new Pen(Palette.B(pal.CardBorder), 1), center, ir, ir);

            // pointer
            double pa = 135 + span * norm;
            Point pointer = PointOn(center, ir - 2, pa);
            Point inner = PointOn(center, ir * 0.35, pa);
            dc.DrawLine(RoundPen(Palette.B(pal.Accent2), 3), inner, pointer);

            // value text
            string val = (Value >= 0 ? "+" : "") + Value.ToString("F0");
            var ft = Ui.Formatted(val, size * 0.16, Palette.B(pal.TextPrimary), FontWeights.SemiBold, this);
            // The number is raised above the centre by 0.55 of gap, and the unit is placed below
            // the centre, so the pair stays centred as the knob is resized.
            double gap = ft.Height + size * 0.055;
            dc.DrawText(ft, new Point(center.X - ft.Width / 2, center.Y - gap * 0.55));
            var unit = Ui.Formatted(Loc.T("unit.db"), size * 0.062, Palette.B(pal.TextMuted), FontWeights.SemiBold, this);
            dc.DrawText(unit, new Point(center.X - unit.Width / 2, center.Y + ft.Height * 0.35));
        }
    }

    // --------------------------------------------------------------------
    // Pill slider (horizontal)
    // --------------------------------------------------------------------
    /// <summary>A stylish pill slider with accent fill and round handle.</summary>
    public sealed class HSlider : PaletteElement
    {
        private bool _dragging;
        public event EventHandler ValueChanged;

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(HSlider),
                new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(HSlider),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(HSlider),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty CenterOriginProperty =
            DependencyProperty.Register("CenterOrigin", typeof(bool), typeof(HSlider),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Value { get { return (double)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public double Minimum { get { return (double)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public double Maximum { get { return (double)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public bool CenterOrigin { get { return (bool)GetValue(CenterOriginProperty); } set { SetValue(CenterOriginProperty, value); } }

        /// <summary>
        /// The fixed height of 24 fits the 16 px handle halo drawn around the vertical centre.
        /// </summary>
        public HSlider() { Cursor = Cursors.Hand; Height = 24; }

        /// <summary>
        /// Value mapped to 0..1 and clamped; an empty or inverted range gives 0. Minimum -1,
        /// Maximum 1 and Value 0.5 give 0.75.
        /// </summary>
        private double Normalized
        {
            get
            {
                double range = Maximum - Minimum;
                if (range <= 0) return 0;
                double v = (Value - Minimum) / range;
                if (v < 0) v = 0; if (v > 1) v = 1;
                return v;
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _dragging = true;
            CaptureMouse();
            // Pressing the button jumps straight to the clicked point, before any drag movement.
            ApplyPoint(e.GetPosition(this).X);
            e.Handled = true;
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _dragging = false;
            ReleaseMouseCapture();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            ApplyPoint(e.GetPosition(this).X);
        }
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            double range = Maximum - Minimum;
            // One wheel event moves a fortieth of the range, for example 0.05 when the range is 2.
            double step = range / 40.0;
            SetValueInternal(Value + (e.Delta > 0 ? step : -step));
            e.Handled = true;
        }

        private void ApplyPoint(double x)
        {
            // The 8 px inset matches the track inset and the halo radius in OnRender, so the
            // handle centre reaches the ends exactly. For width 216 the usable width is 200, and x
            // = 108 gives t = 0.5.
            double pad = 8;
            double usable = ActualWidth - pad * 2;
            // On an element 16 px wide or narrower, a click or drag leaves the value unchanged.
            if (usable <= 0) return;
            double t = (x - pad) / usable;
            if (t < 0) t = 0; if (t > 1) t = 1;
            SetValueInternal(Minimum + t * (Maximum - Minimum));
        }

        /// <summary>
        /// Every mouse path ends here: the value is clamped to the range and ValueChanged fires,
        /// even when the value did not change.
        /// </summary>
        private void SetValueInternal(double value)
        {
            if (value < Minimum) value = Minimum;
            if (value > Maximum) value = Maximum;
            Value = value;
            EventHandler h = ValueChanged;
            if (h != null) h(this, EventArgs.Empty);
        }

        protected override void OnRender(DrawingContext dc)
        {
            Palette pal = P;
            double w = ActualWidth, h = ActualHeight;
            if (w < 20 || h < 6) return;
            const double trackH = 4;
            double cy = h / 2 - trackH / 2;
            Rect track = new Rect(8, cy, w - 16, trackH);
            dc.DrawRoundedRectangle(Palette.B(pal.Track), null, track, 2, 2);

            double t = Normalized;
            // With CenterOrigin, the fill runs from the position of value 0 rather than from the
            // left end. For Minimum -1 and Maximum 1 the origin is 0.5, so Value 0.25 (t = 0.625)
            // fills from 0.5 to 0.625, and negative values fill leftward.
            double origin = CenterOrigin ? (0 - Minimum) / (Maximum - Minimum) : 0;
            double a = Math.Min(origin, t);
            double b = Math.Max(origin, t);
            double usable = w - 16;
            // No fill is drawn when the handle sits on the origin, to avoid drawing a sliver of
            // zero width.
            if (Math.Abs(b - a) > 0.0005)
            {
                Rect fill = new Rect(8 + usable * a, cy, usable * (b - a), trackH);
                dc.DrawRoundedRectangle(Ui.AccentGradient(pal), null, fill, 2, 2);
            }
            double hx = 8 + usable * t;
            Point c = new Point(hx, h / 2);
            dc.DrawEllipse(Ui.Alpha(pal.Accent, 70), null, c, 8, 8);
            dc.DrawEllipse(Brushes.White, new Pen(Palette.B(pal.CardBorder), 1), c, 6, 6);
        }
    }

    // --------------------------------------------------------------------
    // Waveform view
    // --------------------------------------------------------------------
    /// <summary>Rolling waveform/level visualization of the incoming signal.</summary>
    public sealed class WaveformView : PaletteElement
    {
        /// <summary>
        /// Ring buffer of the 96 most recent values; _index is the next slot to overwrite, and that
        /// slot also holds the oldest value.
        /// </summary>
        private readonly float[] _values = new float[96];
        private int _index;

        public WaveformView() { }

        public void Push(float value)
        {
            _values[_index] = value;
            // The 97th push wraps around and overwrites the first value pushed.
            _index = (_index + 1) % _values.Length;
            InvalidateVisual();
        }

        public void Clear()
        {
            // Zeros the values but keeps _index, so all bars drop to their minimum height and new
            // pushes continue from the same slot.
            Array.Clear(_values, 0, _values.Length);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            Palette pal = P;
            double w = ActualWidth, h = ActualHeight;
            if (w < 8 || h < 8) return;

            Brush back = Palette.B(Color.FromArgb((byte)(pal.IsDark ? 30 : 24), 255, 255, 255));
            dc.DrawRectangle(back, null, new Rect(0, 0, w, h));

            int n = _values.Length;
            double barW = w / n;
            double mid = h / 2;
            LinearGradientBrush bar = new LinearGradientBrush();
            bar.StartPoint = new Point(0, 0); bar.EndPoint = new Point(0, 1);
            bar.GradientStops.Add(new GradientStop(pal.Accent2, 0));
            bar.GradientStops.Add(new GradientStop(pal.Accent, 1));
            bar.Freeze();

            for (int i = 0; i < n; i++)
            {
                // Reading from _index onward puts the oldest value at the left and the newest at
                // the right, so the display scrolls left as values arrive.
                int idx = (_index + i) % n;
                // Values are boosted by 1.6 and capped at 1, so 0.5 draws at 0.8 of the height and
                // anything from 0.625 up fills it. The 1.5 px minimum keeps silence and negative
                // values visible as a thin line.
                double v = Math.Min(1.0, _values[idx] * 1.6);
                double bh = Math.Max(1.5, v * (h - 6));
                // Each bar starts 20% into its slot and is 55% of the slot wide, with a floor of
                // 1.2 px so bars stay visible when the view is narrow.
                double x = i * barW + barW * 0.2;
                dc.DrawRoundedRectangle(bar, null, new Rect(x, mid - bh / 2, Math.Max(1.2, barW * 0.55), bh), 1, 1);
            }
        }
    }
}

/*
 * The dashboard's device widgets. VolumeDial and LevelMeter draw themselves in OnRender from the
 * palette in P, like the controls in Controls.cs, and keep their values in dependency properties
 * registered with AffectsRender so that any change redraws them. VolumeDial takes vertical drags
 * and the mouse wheel and raises ValueChanged only for that user input. DevicePicker is a composed
 * Border that shows the selected device and opens a menu of devices on click; it reports choices
 * through SelectionChanged and "set as default" requests through DefaultRequested, and SetDevices
 * only refills it.
 */
namespace AudioLab
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using AudioLab.Audio;

    /// <summary>A 270° arc dial for a device volume, with the percentage in its centre.</summary>
    public sealed class VolumeDial : PaletteElement
    {
        /// <summary>
        /// Drag state; _lastY holds the previous pointer Y, so each move applies only the change
        /// since the last event.
        /// </summary>
        private bool _dragging;
        private double _lastY;
        private string _caption = "";

        /// <summary>
        /// Raised only after a drag or wheel step has set Value; assigning Value from code does
        /// not raise it, so SyncFromEngine can update the dial without writing back.
        /// </summary>
        public event EventHandler ValueChanged;

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(VolumeDial),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Volume as a scalar in 0..1. Mouse input clamps it; a value set from code is stored as
        /// given and clamped only for drawing.
        /// </summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public static readonly DependencyProperty MutedProperty =
            DependencyProperty.Register("Muted", typeof(bool), typeof(VolumeDial),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public bool Muted
        {
            get { return (bool)GetValue(MutedProperty); }
            set { SetValue(MutedProperty, value); }
        }

        public string Caption
        {
            get { return _caption; }
            set
            {
                _caption = value ?? "";
                InvalidateVisual();
            }
        }

        public VolumeDial()
        {
            Cursor = Cursors.SizeNS;
            SnapsToDevicePixels = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _dragging = true;
            _lastY = e.GetPosition(this).Y;
            // Capture keeps the drag going after the pointer leaves the dial.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _dragging = false;
            ReleaseMouseCapture();
        }

        /// <summary>
        /// Capture can be taken away without a button release (another window activating, for
        /// example); ending the drag then keeps plain hovering from changing the volume.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            _dragging = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            double y = e.GetPosition(this).Y;
            // Screen Y grows downward, so moving up raises the volume; 200 px of travel covers
            // the whole range.
            double dy = _lastY - y;
            _lastY = y;
            SetValueFromUser(Value + dy * 0.005);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event moves 2 percent, whatever the size of Delta.
            SetValueFromUser(Value + (e.Delta > 0 ? 0.02 : -0.02));
            e.Handled = true;
        }

        private void SetValueFromUser(double value)
        {
            if (value < 0) value = 0;
            if (value > 1) value = 1;
            Value = value;
            EventHandler h = ValueChanged;
            if (h != null) h(this, EventArgs.Empty);
        }

        protected override void OnRender(DrawingContext dc)
        {
            Palette pal = P;
            double w = ActualWidth, h = ActualHeight;
            if (w < 24 || h < 24) return;

            double size = Math.Min(w, h);
            Point center = new Point(w / 2, h / 2);
            double thickness = Math.Max(4, size * 0.065);
            // The inset leaves room for the round caps and the soft halo around the value arc.
            double radius = size / 2 - thickness / 2 - 5;
            double v = Value;
            if (v < 0) v = 0; if (v > 1) v = 1;
            bool muted = Muted;

            // The sweep runs from 135° (lower left) clockwise over the top to 405° (lower right).
            dc.DrawGeometry(null, RoundPen(Palette.B(pal.Track), thickness), Arc(center, radius, 135, 405));

            // Below 0.1 percent the arc would have no length, so only the empty track is drawn.
            if (v > 0.001)
            {
                double end = 135 + 270 * v;
                Geometry arc = Arc(center, radius, 135, end);
                if (muted)
                {
                    dc.DrawGeometry(null, RoundPen(Ui.Alpha(pal.Danger, 110), thickness), arc);
                }
                else
                {
                    dc.DrawGeometry(null, RoundPen(Ui.Alpha(pal.Accent, 40), thickness + 8), arc);
                    dc.DrawGeometry(null, RoundPen(Ui.AccentGradient(pal), thickness), arc);
                }
                dc.DrawEllipse(muted ? Ui.Alpha(Colors.White, 150) : Brushes.White, null,
                    PointOn(center, radius, end), thickness * 0.32, thickness * 0.32);
            }

            // The inner disc separates the readout from the arc.
            double inner = radius - thickness * 1.4;
            if (inner > 4)
            {
                dc.DrawEllipse(Ui.Alpha(Colors.White, (byte)(pal.IsDark ? 12 : 170)),
                    new Pen(Palette.B(pal.CardBorder), 1), center, inner, inner);
            }

            string percent = Math.Round(v * 100).ToString("F0", CultureInfo.InvariantCulture) + "%";
            Brush valueBrush = muted ? Palette.B(pal.Danger) : Palette.B(pal.TextPrimary);
            FormattedText number = Ui.Formatted(percent, size * 0.17, valueBrush, FontWeights.SemiBold, this);
            if (_caption.Length == 0)
            {
                dc.DrawText(number, new Point(center.X - number.Width / 2, center.Y - number.Height / 2));
                return;
            }
            // The number sits just above the centre and the caption just below, so the pair stays
            // centred as the dial is resized.
            FormattedText caption = Ui.Formatted(_caption, size * 0.062, Palette.B(pal.TextMuted), FontWeights.SemiBold, this);
            double top = center.Y - (number.Height + caption.Height) / 2;
            dc.DrawText(number, new Point(center.X - number.Width / 2, top));
            dc.DrawText(caption, new Point(center.X - caption.Width / 2, top + number.Height));
        }

        /// <summary>
        /// One clockwise ArcTo; sweeps over 180° need the large-arc flag, and the dial never
        /// sweeps 360°, which a single arc segment cannot draw.
        /// </summary>
        private static Geometry Arc(Point center, double radius, double from, double to)
        {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext ctx = g.Open())
            {
                ctx.BeginFigure(PointOn(center, radius, from), false, false);
                ctx.ArcTo(PointOn(center, radius, to), new Size(radius, radius), 0, to - from > 180,
                    SweepDirection.Clockwise, true, false);
            }
            g.Freeze();
            return g;
        }
    }

    /// <summary>A level bar with a peak-hold mark, horizontal or filling bottom-up.</summary>
    public sealed class LevelMeter : PaletteElement
    {
        private bool _vertical;

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(LevelMeter),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PeakProperty =
            DependencyProperty.Register("Peak", typeof(double), typeof(LevelMeter),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>Level in 0..1; values outside are clamped for drawing.</summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>Held peak in 0..1; at or near 0 no mark is drawn.</summary>
        public double Peak
        {
            get { return (double)GetValue(PeakProperty); }
            set { SetValue(PeakProperty, value); }
        }

        public bool Vertical
        {
            get { return _vertical; }
            set
            {
                _vertical = value;
                InvalidateVisual();
            }
        }

        public LevelMeter()
        {
            SnapsToDevicePixels = true;
        }

        protected override void OnRender(DrawingContext dc)
        {
            Palette pal = P;
            double w = ActualWidth, h = ActualHeight;
            if (w < 2 || h < 2) return;

            bool vertical = _vertical;
            double length = vertical ? h : w;
            double cross = vertical ? w : h;
            double r = Math.Min(cross / 2, 5);
            dc.DrawRoundedRectangle(Palette.B(pal.Track), null, new Rect(0, 0, w, h), r, r);

            double v = Value;
            if (v < 0) v = 0; if (v > 1) v = 1;
            if (v > 0.001)
            {
                // The gradient is mapped onto the whole track, not onto the filled part, so a
                // given level always shows the same colour and the high colour appears only near
                // full scale.
                LinearGradientBrush fill = new LinearGradientBrush();
                fill.MappingMode = BrushMappingMode.Absolute;
                fill.StartPoint = vertical ? new Point(0, h) : new Point(0, 0);
                fill.EndPoint = vertical ? new Point(0, 0) : new Point(w, 0);
                fill.GradientStops.Add(new GradientStop(pal.MeterLow, 0));
                fill.GradientStops.Add(new GradientStop(pal.MeterMid, 0.72));
                fill.GradientStops.Add(new GradientStop(pal.MeterHigh, 1));
                fill.Freeze();
                double filled = length * v;
                Rect bar = vertical ? new Rect(0, h - filled, w, filled) : new Rect(0, 0, filled, h);
                double fr = Math.Min(r, filled / 2);
                dc.DrawRoundedRectangle(fill, null, bar, fr, fr);
            }

            double peak = Peak;
            if (peak > 1) peak = 1;
            if (peak > 0.005)
            {
                // A 2 px mark, kept inside the track so it stays visible at full scale.
                double pos = length * peak;
                if (pos < 1) pos = 1;
                if (pos > length - 1) pos = length - 1;
                Rect mark = vertical ? new Rect(0, h - pos - 1, w, 2) : new Rect(pos - 1, 0, 2, h);
                dc.DrawRectangle(Ui.Alpha(pal.TextPrimary, 210), null, mark);
            }
        }
    }

    /// <summary>
    /// A Border rather than a ComboBox, so its look comes entirely from the palette. The hand
    /// cursor also tells Shell.IsInteractiveSource not to start a window drag from it.
    /// </summary>
    public sealed class DevicePicker : Border
    {
        private readonly Palette _p;
        private readonly TextBlock _name;
        private List<DeviceInfo> _devices = new List<DeviceInfo>();
        private string _selectedId = "";

        /// <summary>Raised only when the user picks a different device from the menu.</summary>
        public event EventHandler SelectionChanged;

        /// <summary>
        /// Assigned by the owner, which knows the device direction; called with the selected id
        /// when the user chooses "set as default", and returns whether that succeeded.
        /// </summary>
        public Func<string, bool> DefaultRequested;

        public DevicePicker(Palette palette)
        {
            _p = palette;
            CornerRadius = new CornerRadius(12);
            Background = Palette.B(_p.ElevatedBg);
            BorderBrush = Palette.B(_p.CardBorder);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(14, 9, 12, 9);
            Cursor = Cursors.Hand;

            Grid content = new Grid();
            ColumnDefinition nameColumn = new ColumnDefinition();
            nameColumn.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition chevronColumn = new ColumnDefinition();
            chevronColumn.Width = GridLength.Auto;
            content.ColumnDefinitions.Add(nameColumn);
            content.ColumnDefinitions.Add(chevronColumn);

            _name = Ui.Label(Loc.T("common.none"), 12.5, Palette.B(_p.TextPrimary), FontWeights.SemiBold);
            _name.TextTrimming = TextTrimming.CharacterEllipsis;
            _name.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(_name);

            System.Windows.Shapes.Path chevron = Icons.Create(Icons.ChevronDown, Palette.B(_p.TextMuted), 14, 1.8);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            chevron.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(chevron, 1);
            content.Children.Add(chevron);

            Child = content;
        }

        public string SelectedId
        {
            get { return _selectedId; }
        }

        /// <summary>
        /// Called on every sync, so it only replaces the list and selection and never raises
        /// SelectionChanged; an id that matches no device shows as "no device".
        /// </summary>
        public void SetDevices(List<DeviceInfo> devices, string selectedId)
        {
            _devices = devices != null ? new List<DeviceInfo>(devices) : new List<DeviceInfo>();
            _selectedId = selectedId ?? "";
            UpdateName();
        }

        /// <summary>Endpoint ids are compared without case, as Windows treats them.</summary>
        private static bool SameId(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        private DeviceInfo Selected()
        {
            if (_selectedId.Length == 0) return null;
            for (int n = 0; n < _devices.Count; n++)
            {
                if (_devices[n] != null && SameId(_devices[n].Id, _selectedId)) return _devices[n];
            }
            return null;
        }

        private void UpdateName()
        {
            DeviceInfo selected = Selected();
            _name.Text = selected != null ? (selected.Name ?? "") : Loc.T("common.none");
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            BorderBrush = Ui.Alpha(_p.Accent, 140);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            BorderBrush = Palette.B(_p.CardBorder);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            OpenMenu();
            e.Handled = true;
        }

        /// <summary>
        /// The menu is rebuilt on each opening, so it always lists the devices from the latest
        /// SetDevices call.
        /// </summary>
        private void OpenMenu()
        {
            ContextMenu menu = new ContextMenu();
            menu.PlacementTarget = this;
            menu.Placement = PlacementMode.Bottom;
            menu.MinWidth = ActualWidth;
            // The card and elevated colours are translucent in the dark theme, so the menu takes
            // an opaque background colour instead.
            menu.Background = Palette.B(_p.IsDark ? _p.BgBottom : _p.ElevatedBg);
            menu.BorderBrush = Palette.B(_p.CardBorder);
            menu.Foreground = Palette.B(_p.TextPrimary);
            menu.FontFamily = Ui.BodyFont;

            DeviceInfo selected = Selected();
            for (int n = 0; n < _devices.Count; n++)
            {
                DeviceInfo device = _devices[n];
                if (device == null) continue;
                string id = device.Id;
                MenuItem item = new MenuItem();
                item.Foreground = Palette.B(_p.TextPrimary);
                item.Header = DeviceHeader(device);
                // The selection is marked with a palette-coloured check in the icon column rather
                // than IsChecked, whose theme glyph is drawn in a fixed dark colour that vanishes
                // on the dark menu.
                if (selected == device)
                {
                    item.Icon = Icons.Create(Icons.Check, Palette.B(_p.Accent2), 14, 2);
                }
                item.Click += delegate { Choose(id); };
                menu.Items.Add(item);
            }
            if (_devices.Count == 0)
            {
                MenuItem none = new MenuItem();
                none.Header = Loc.T("common.none");
                none.IsEnabled = false;
                menu.Items.Add(none);
            }

            // Offered only where the owner handles it: the monitor's output picker does not.
            if (DefaultRequested != null)
            {
                menu.Items.Add(new Separator());
                MenuItem setDefault = new MenuItem();
                setDefault.Foreground = Palette.B(_p.TextPrimary);
                setDefault.Header = Loc.T("common.setDefault");
                // Disabled when nothing is selected or the selection already is the default.
                setDefault.IsEnabled = selected != null && !selected.IsDefault;
                setDefault.Click += delegate { RequestDefault(); };
                menu.Items.Add(setDefault);
            }

            menu.IsOpen = true;
        }

        private UIElement DeviceHeader(DeviceInfo device)
        {
            StackPanel header = new StackPanel();
            header.Orientation = Orientation.Horizontal;
            TextBlock name = new TextBlock();
            name.Text = device.Name ?? "";
            name.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(name);
            if (device.IsDefault)
            {
                Border chip = Ui.Chip(Loc.T("common.default"), _p, _p.Accent, true);
                chip.Margin = new Thickness(8, 0, 0, 0);
                chip.VerticalAlignment = VerticalAlignment.Center;
                header.Children.Add(chip);
            }
            return header;
        }

        private void Choose(string id)
        {
            // Picking the device that is already selected changes nothing, so nothing is raised.
            if (SameId(id, _selectedId)) return;
            _selectedId = id ?? "";
            UpdateName();
            EventHandler h = SelectionChanged;
            if (h != null) h(this, EventArgs.Empty);
        }

        private void RequestDefault()
        {
            Func<string, bool> h = DefaultRequested;
            if (h == null || _selectedId.Length == 0) return;
            if (!h(_selectedId)) Log.Warn("set default device failed: " + _selectedId);
        }
    }
}

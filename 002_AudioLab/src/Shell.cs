/*
 * Builds and runs the whole window body of the audio control panel: a sidebar that switches
 * between five views, a header that can drag the window, and the dashboard, monitor, mixer,
 * presets and settings views, all made in code. Every user action is passed to the Controller, and
 * `SyncFromEngine` then redraws the shared controls from the controller's state rather than from
 * the widget that was clicked. The hosting window is expected to call `Tick` repeatedly to animate
 * the meters. It should also call `OnDevicesChanged` and `OnMonitorStopped` when the audio state
 * changes outside the UI, and `Reload` after a theme or language change. `Reload` throws away the
 * whole element tree and builds it again, so the many control fields always point at the current
 * tree.
 */
namespace AudioLab
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using AudioLab.Audio;

    /// <summary>
    /// Root grid of the window. It owns no audio state of its own: every value it shows is read
    /// from `_c`, and every change is written back through `_c`. The window chrome is reached only
    /// through the public `Action` fields, which the host assigns.
    /// </summary>
    public sealed class Shell : Grid
    {
        /// <summary>
        /// Controller passed to the constructor. Volumes, devices, monitoring, sessions, presets
        /// and prefs are all read from and written to this object.
        /// </summary>
        private readonly Controller _c;
        private readonly bool _design;
        /// <summary>
        /// Palette chosen from `Prefs.Theme`. The value "light" selects the light palette and any
        /// other value selects the dark one. It is replaced on `Reload`, and every brush in the
        /// tree is built from it at build time, so a palette change only shows after a rebuild.
        /// </summary>
        private Palette _p;

        /// <summary>
        /// Index of the visible view, 0 to 4, in the order dashboard, monitor, mixer, presets,
        /// settings. It survives `Reload`, so the user stays on the same view after a rebuild.
        /// </summary>
        private int _view;
        /// <summary>
        /// Three parallel lists, one entry per sidebar item, filled by `CreateNavItem` in call
        /// order. `ShowView` indexes all three with the view index, so the order of the
        /// `CreateNavItem` calls must match the view order.
        /// </summary>
        private readonly List<Border> _navItems = new List<Border>();
        private readonly List<Path> _navIcons = new List<Path>();
        private readonly List<Border> _navBars = new List<Border>();

        private LinearGradientBrush _background;
        private Ellipse _glowA, _glowB;
        private Border _sidebar;
        /// <summary>
        /// Hooks set by the host window. Each is checked for null before it is invoked, so leaving
        /// one unset just makes that button or the drag do nothing.
        /// </summary>
        public Action MinimizeRequested, MaximizeRequested, CloseRequested, DragRequested, QuitRequested;

        /// <summary>
        /// Header chip that shows whether both a render and a capture device are selected.
        /// `SyncFromEngine` recolors it.
        /// </summary>
        private Border _statusChip; private TextBlock _statusText;
        /// <summary>
        /// Header chip that `Tick` fills with either the live monitor latency or the configured
        /// buffer size.
        /// </summary>
        private Border _latencyChip; private TextBlock _latencyText;

        /// <summary>
        /// `_viewHost` stacks all five view grids in one cell. Only the one matching `_view` is
        /// left visible by `ShowView`.
        /// </summary>
        private Grid _viewHost, _dashboard, _monitorView, _mixerView, _presetsView, _settingsView;

        /// <summary>
        /// References to the controls that `SyncFromEngine`, `Tick` and `UpdateMute` redraw in
        /// place. They are null until `Build` has run, and each `Reload` sets them again to the new
        /// instances.
        /// </summary>
        private VolumeDial _outDial, _inDial;
        private LevelMeter _outMeter, _inMeter;
        private DevicePicker _outPicker, _inPicker;
        private DevicePicker _monitorOutPicker;
        private Border _outMute, _inMute;
        private Path _outMuteIcon, _inMuteIcon;
        private TextBlock _outMuteText, _inMuteText;
        /// <summary>
        /// Dashboard copy of the monitor switch. It is kept in step with `_monToggle` and
        /// `_powerButton` through `SyncFromEngine`.
        /// </summary>
        private ToggleSwitch _dashMonitor;
        private Border _powerButton;
        private Path _powerIcon;
        private TextBlock _powerState;
        private GainKnob _gainKnob;
        private LevelMeter _monIn, _monOut;
        private TextBlock _latencyValue, _bufferValue;
        private Border _routeIn, _routeOut;
        private TextBlock _routeInLabel, _routeOutLabel;
        private WaveformView _wave;
        private ToggleSwitch _monToggle;
        private Border _monBadge;
        private TextBlock _monBadgeText;
        private TextBox _presetName;
        private StackPanel _presetList;

        /// <summary>
        /// Peak-hold values, one per meter, each between 0 and 1. `SetMeter` raises a hold at once
        /// and lets it decay by a factor of 0.94 per tick.
        /// </summary>
        private double _holdOut, _holdIn, _holdMonIn, _holdMonOut;

        /// <summary>
        /// Container for the microphone boost chips. It is emptied and filled again by
        /// `RefreshBoostArea` whenever the boost or the capture device changes.
        /// </summary>
        private StackPanel _boostArea;
        /// <summary>
        /// Body of the DSP card. `BuildDspPanel` fills it from the prefs, and it is null until the
        /// monitor view has created the card.
        /// </summary>
        private StackPanel _dspBody;
        private HSlider _lowSlider, _midSlider, _highSlider, _gateSlider;
        private TextBlock _lowValue, _midValue, _highValue, _gateValue;
        private ToggleSwitch _eqToggle, _gateToggle;
        /// <summary>
        /// List of per-application session rows. It is rebuilt from `_c.RefreshSessions()` on every
        /// refresh.
        /// </summary>
        private StackPanel _mixerList;
        private TextBlock _mixerCount;

        /// <summary>
        /// Builds the full tree at once and then copies the controller state into it. `Tick` is not
        /// called here, so the meters stay empty until the host's first tick.
        /// </summary>
        public Shell(Controller controller, bool designMode)
        {
            _c = controller;
            _design = designMode;
            // Only the exact string "light" picks the light palette. Any other theme value,
            // including null, falls back to dark.
            _p = controller.Prefs.Theme == "light" ? Palette.Light() : Palette.Dark();

            // Snapping and layout rounding keep the thin borders and 1-pixel dividers sharp on
            // fractional DPI scales.
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;

            Build();
            SyncFromEngine();
        }

        public Palette CurrentPalette { get { return _p; } }

        /// <summary>
        /// Rebuilds the whole UI from scratch with the current theme, keeping the current view
        /// index. It is meant for after a theme or language change, because colors and texts are
        /// fixed into the elements when they are built.
        /// </summary>
        public void Reload()
        {
            _p = _c.Prefs.Theme == "light" ? Palette.Light() : Palette.Dark();
            // The nav lists must be emptied before `Build`, because `CreateNavItem` appends to
            // them. Without this, the lists would hold ten entries after one reload, and
            // `ShowView` would style items that are no longer on screen.
            _navItems.Clear();
            _navIcons.Clear();
            _navBars.Clear();
            // Dropping all children also drops every event handler attached to the old elements,
            // so the old controls can no longer write to the controller.
            Children.Clear();
            Build();
            SyncFromEngine();
            // `Tick` is run at once so the rebuilt meters and latency text show current values
            // instead of staying blank until the next timer tick.
            Tick();

            // The window background is set to the top gradient color. This is done here because it
            // is only reachable once the shell sits in a window; during construction `GetWindow`
            // can return null, and then the step is skipped.
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                window.Background = Palette.B(_p.BgTop);
            }
        }

        /// <summary>
        /// Creates the layered layout. The two glow ellipses come first and the
        /// sidebar-plus-content grid comes after. Grid children later in the list draw on top, so
        /// the glows stay behind all content. It finishes by applying `_view`, so a rebuild keeps
        /// the current view.
        /// </summary>
        private void Build()
        {
            // A diagonal gradient runs from the top-left corner to 85% across and 100% down, using
            // the palette's top and bottom background colors.
            _background = new LinearGradientBrush();
            _background.StartPoint = new Point(0, 0);
            _background.EndPoint = new Point(0.85, 1);
            _background.GradientStops.Add(new GradientStop(_p.BgTop, 0.0));
            _background.GradientStops.Add(new GradientStop(_p.BgBottom, 1.0));
            Background = _background;

            // Large, partly off-screen radial glows are set with negative margins so only their
            // soft edges show in the top-left and bottom-right corners.
            _glowA = new Ellipse();
            _glowA.Width = 620;
            _glowA.Height = 620;
            _glowA.HorizontalAlignment = HorizontalAlignment.Left;
            _glowA.VerticalAlignment = VerticalAlignment.Top;
            _glowA.Margin = new Thickness(-220, -260, 0, 0);
            _glowA.Fill = Radial(_p.Glow1, 110);
            // Hit testing is turned off so the glows never catch clicks or block the header drag.
            _glowA.IsHitTestVisible = false;

            _glowB = new Ellipse();
            _glowB.Width = 520;
            _glowB.Height = 520;
            _glowB.HorizontalAlignment = HorizontalAlignment.Right;
            _glowB.VerticalAlignment = VerticalAlignment.Bottom;
            _glowB.Margin = new Thickness(0, 0, -180, -220);
            _glowB.Fill = Radial(_p.Glow2, 80);
            _glowB.IsHitTestVisible = false;

            Children.Add(_glowA);
            Children.Add(_glowB);

            // The fixed 88-pixel sidebar column sits next to a star column that takes the rest of
            // the width.
            Grid shellGrid = new Grid();
            ColumnDefinition sidebarColumn = new ColumnDefinition();
            sidebarColumn.Width = new GridLength(88);
            ColumnDefinition contentColumn = new ColumnDefinition();
            contentColumn.Width = new GridLength(1, GridUnitType.Star);
            shellGrid.ColumnDefinitions.Add(sidebarColumn);
            shellGrid.ColumnDefinitions.Add(contentColumn);

            _sidebar = BuildSidebar();
            shellGrid.Children.Add(_sidebar);

            // The main area has an auto-height header row and a star row that holds all five views
            // stacked in one cell.
            Grid main = new Grid();
            main.Margin = new Thickness(0);
            RowDefinition headerRow = new RowDefinition();
            headerRow.Height = GridLength.Auto;
            RowDefinition contentRow = new RowDefinition();
            contentRow.Height = new GridLength(1, GridUnitType.Star);
            main.RowDefinitions.Add(headerRow);
            main.RowDefinitions.Add(contentRow);

            UIElement header = BuildHeader();
            main.Children.Add(header);

            // All five views are built eagerly and added to the same cell. The order of
            // `Children.Add` does not decide which one shows; `ShowView` sets their visibility.
            _viewHost = new Grid();
            _dashboard = BuildDashboard();
            _monitorView = BuildMonitor();
            _mixerView = BuildMixer();
            _presetsView = BuildPresets();
            _settingsView = BuildSettings();
            _viewHost.Children.Add(_dashboard);
            _viewHost.Children.Add(_monitorView);
            _viewHost.Children.Add(_mixerView);
            _viewHost.Children.Add(_presetsView);
            _viewHost.Children.Add(_settingsView);
            Grid.SetRow(_viewHost, 1);
            main.Children.Add(_viewHost);

            Grid.SetColumn(main, 1);
            shellGrid.Children.Add(main);

            Children.Add(shellGrid);
            // Applies the stored view index to the freshly built views and nav items. On first
            // construction `_view` is 0, so the dashboard shows.
            ShowView(_view);
        }

        /// <summary>
        /// Makes a frozen radial brush that fades from the given color at the given alpha in the
        /// center to the same color at alpha 0 at the edge. Freezing makes it read-only and lets
        /// WPF share it without change tracking.
        /// </summary>
        private static RadialGradientBrush Radial(Color color, byte alpha)
        {
            RadialGradientBrush brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, color.R, color.G, color.B), 0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Builds the left bar in three rows: a fixed 88-pixel logo row, a star row for the
        /// navigation items and an auto row for the version label.
        /// </summary>
        private Border BuildSidebar()
        {
            Border panel = new Border();
            // The sidebar tint is white at alpha 18 on dark themes and alpha 120 on light themes,
            // so it lightens the background by a similar visible amount in both.
            panel.Background = Palette.B(Color.FromArgb(_p.IsDark ? (byte)18 : (byte)120, 255, 255, 255));
            panel.BorderBrush = Palette.B(_p.CardBorder);
            panel.BorderThickness = new Thickness(0, 0, 1, 0);

            Grid content = new Grid();
            RowDefinition logoRow = new RowDefinition();
            logoRow.Height = new GridLength(88);
            RowDefinition navRow = new RowDefinition();
            navRow.Height = new GridLength(1, GridUnitType.Star);
            RowDefinition footRow = new RowDefinition();
            footRow.Height = GridLength.Auto;
            content.RowDefinitions.Add(logoRow);
            content.RowDefinitions.Add(navRow);
            content.RowDefinitions.Add(footRow);

            Border logo = new Border();
            logo.Width = 42;
            logo.Height = 42;
            logo.CornerRadius = new CornerRadius(13);
            logo.Background = Ui.AccentGradient(_p);
            logo.Effect = Ui.Glow(_p.Accent, 26, 0.55);
            logo.HorizontalAlignment = HorizontalAlignment.Center;
            logo.VerticalAlignment = VerticalAlignment.Center;
            Path logoIcon = Icons.Create(Icons.Mic, Brushes.White, 22, 1.8);
            logoIcon.HorizontalAlignment = HorizontalAlignment.Center;
            logoIcon.VerticalAlignment = VerticalAlignment.Center;
            logo.Child = logoIcon;
            content.Children.Add(logo);

            // The five `CreateNavItem` calls must keep the indices 0 to 4 in this order. Each
            // index is both the view that a click opens and the position in the parallel nav
            // lists.
            StackPanel nav = new StackPanel();
            nav.Margin = new Thickness(0, 10, 0, 0);
            nav.Children.Add(CreateNavItem(0, Icons.Dashboard, "nav.dashboard"));
            nav.Children.Add(CreateNavItem(1, Icons.Monitor, "nav.monitor"));
            nav.Children.Add(CreateNavItem(2, Icons.Faders, "nav.mixer"));
            nav.Children.Add(CreateNavItem(3, Icons.Presets, "nav.presets"));
            nav.Children.Add(CreateNavItem(4, Icons.Settings, "nav.settings"));
            Grid.SetRow(nav, 1);
            content.Children.Add(nav);

            // The version text is a fixed string, not a value read from the assembly.
            TextBlock version = Ui.Label("v1.0", 10, Palette.B(_p.TextMuted), FontWeights.SemiBold);
            version.HorizontalAlignment = HorizontalAlignment.Center;
            version.Margin = new Thickness(0, 0, 0, 14);
            Grid.SetRow(version, 2);
            content.Children.Add(version);

            panel.Child = content;
            return panel;
        }

        /// <summary>
        /// Builds one sidebar entry as four layers in a grid: a highlight backdrop, the icon, a
        /// left accent bar and a transparent hit border on top. The hit border is added last, so it
        /// receives every mouse event over the item. Its hand cursor also makes
        /// `IsInteractiveSource` treat it as interactive. The highlight, icon and bar are recorded
        /// for `ShowView` to restyle.
        /// </summary>
        private UIElement CreateNavItem(int index, string icon, string labelKey)
        {
            Grid item = new Grid();
            item.Height = 54;

            Border highlight = new Border();
            highlight.CornerRadius = new CornerRadius(14);
            highlight.Margin = new Thickness(14, 3, 14, 3);
            highlight.Background = Brushes.Transparent;

            Path mark = Icons.Create(icon, Palette.B(_p.TextSecondary), 21, 1.7);
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;

            Border activeBar = new Border();
            activeBar.Width = 3;
            activeBar.Height = 22;
            activeBar.CornerRadius = new CornerRadius(2);
            activeBar.HorizontalAlignment = HorizontalAlignment.Left;
            activeBar.VerticalAlignment = VerticalAlignment.Center;
            activeBar.Margin = new Thickness(5, 0, 0, 0);
            activeBar.Background = Brushes.Transparent;

            Border hit = new Border();
            // A transparent background, rather than a null one, is needed for the border to take
            // part in hit testing.
            hit.Background = Brushes.Transparent;
            hit.Cursor = Cursors.Hand;
            hit.ToolTip = Loc.T(labelKey);
            // The captured `index` is the method parameter, so each item's handlers refer to their
            // own view number.
            hit.MouseLeftButtonUp += delegate { ShowView(index); };
            // Hover only tints items that are not the current view, so the active item's
            // `NavActiveBg` is never overwritten by the hover color. Leaving such an item likewise
            // never clears it.
            hit.MouseEnter += delegate { if (_view != index) { highlight.Background = Palette.B(_p.ElevatedBg); } };
            hit.MouseLeave += delegate { if (_view != index) { highlight.Background = Brushes.Transparent; } };

            item.Children.Add(highlight);
            item.Children.Add(mark);
            item.Children.Add(activeBar);
            item.Children.Add(hit);

            _navItems.Add(highlight);
            _navIcons.Add(mark);
            _navBars.Add(activeBar);
            return item;
        }

        /// <summary>
        /// Builds the 82-pixel header with the title, the status and latency chips, and the window
        /// buttons. Pressing the left button anywhere on it starts a window drag unless the press
        /// began on an interactive element.
        /// </summary>
        private UIElement BuildHeader()
        {
            Grid row = new Grid();
            row.Height = 82;
            row.Margin = new Thickness(26, 10, 14, 0);
            // A transparent background makes the empty parts of the row hit-testable, so drags can
            // start from the gaps between text.
            row.Background = Brushes.Transparent;
            row.MouseLeftButtonDown += (sender, args) =>
            {
                // Presses that start on buttons, links or text inputs must not start a drag, or
                // the drag would swallow their click.
                if (IsInteractiveSource(args.OriginalSource as DependencyObject))
                {
                    return;
                }
                if (DragRequested != null) { DragRequested(); }
            };

            ColumnDefinition titleColumn = new ColumnDefinition();
            titleColumn.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition toolColumn = new ColumnDefinition();
            toolColumn.Width = GridLength.Auto;
            row.ColumnDefinitions.Add(titleColumn);
            row.ColumnDefinitions.Add(toolColumn);

            StackPanel titleStack = new StackPanel();
            titleStack.Orientation = Orientation.Horizontal;
            titleStack.VerticalAlignment = VerticalAlignment.Center;

            StackPanel titles = new StackPanel();
            titles.VerticalAlignment = VerticalAlignment.Center;
            TextBlock title = Ui.Label(Loc.T("app.name").ToUpperInvariant(), 19, Palette.B(_p.TextPrimary), FontWeights.Bold);
            title.FontFamily = Ui.DisplayFont;
            TextBlock sub = Ui.Label(Loc.T("app.tagline"), 11.5, Palette.B(_p.TextMuted), FontWeights.Normal);
            sub.Margin = new Thickness(1, 1, 0, 0);
            titles.Children.Add(title);
            titles.Children.Add(sub);
            titleStack.Children.Add(titles);

            StackPanel chips = new StackPanel();
            chips.Orientation = Orientation.Horizontal;
            chips.VerticalAlignment = VerticalAlignment.Center;
            chips.Margin = new Thickness(18, 0, 0, 0);
            // The status chip starts in the "connected" colors. `SyncFromEngine`, which runs right
            // after `Build`, switches it to the warning colors when a device id is empty.
            _statusChip = new Border();
            _statusChip.CornerRadius = new CornerRadius(999);
            _statusChip.Padding = new Thickness(10, 4, 11, 4);
            _statusChip.Background = Ui.Alpha(_p.MeterLow, 26);
            _statusChip.BorderBrush = Ui.Alpha(_p.MeterLow, 80);
            _statusChip.BorderThickness = new Thickness(1);
            StackPanel statusContent = new StackPanel();
            statusContent.Orientation = Orientation.Horizontal;
            Ellipse statusDot = new Ellipse();
            statusDot.Width = 6;
            statusDot.Height = 6;
            statusDot.Fill = Palette.B(_p.MeterLow);
            statusDot.VerticalAlignment = VerticalAlignment.Center;
            statusDot.Margin = new Thickness(0, 0, 6, 0);
            _statusText = Ui.Label(Loc.T("common.connected"), 10.5, Palette.B(_p.MeterLow), FontWeights.SemiBold);
            statusContent.Children.Add(statusDot);
            statusContent.Children.Add(_statusText);
            _statusChip.Child = statusContent;
            chips.Children.Add(_statusChip);

            _latencyChip = new Border();
            _latencyChip.CornerRadius = new CornerRadius(999);
            _latencyChip.Padding = new Thickness(10, 4, 11, 4);
            _latencyChip.Margin = new Thickness(6, 0, 0, 0);
            _latencyChip.Background = Palette.B(_p.ElevatedBg);
            _latencyChip.BorderBrush = Palette.B(_p.CardBorder);
            _latencyChip.BorderThickness = new Thickness(1);
            // The placeholder text "10 ms" is shown only until the first `Tick` rewrites it.
            _latencyText = Ui.Label("10 ms", 10.5, Palette.B(_p.TextSecondary), FontWeights.SemiBold);
            _latencyChip.Child = _latencyText;
            chips.Children.Add(_latencyChip);
            titleStack.Children.Add(chips);

            row.Children.Add(titleStack);

            StackPanel windowButtons = new StackPanel();
            windowButtons.Orientation = Orientation.Horizontal;
            windowButtons.VerticalAlignment = VerticalAlignment.Top;
            windowButtons.Margin = new Thickness(0, 6, 0, 0);
            windowButtons.Children.Add(Ui.IconButton(Icons.Minimize, _p, delegate { if (MinimizeRequested != null) { MinimizeRequested(); } }, 34));
            windowButtons.Children.Add(Ui.IconButton(Icons.Maximize, _p, delegate { if (MaximizeRequested != null) { MaximizeRequested(); } }, 34));
            Border close = Ui.IconButton(Icons.Close, _p, delegate { if (CloseRequested != null) { CloseRequested(); } }, 34);
            // Only `MouseEnter` is handled on the close button, so the danger tint is applied on
            // hover without a matching handler here to remove it.
            close.MouseEnter += delegate { close.Background = Ui.Alpha(_p.Danger, 90); };
            windowButtons.Children.Add(close);
            // Tagging the button stack "nodrag" makes `IsInteractiveSource` stop any press inside
            // it from dragging, even on gaps between the buttons.
            windowButtons.Tag = "nodrag";
            Grid.SetColumn(windowButtons, 1);
            row.Children.Add(windowButtons);
            return row;
        }

        /// <summary>
        /// Walks from the clicked element up through its ancestors and reports true when one of
        /// them is tagged "nodrag" or shows a hand or text-beam cursor. Those cursors mark
        /// clickable or editable elements throughout this file. The walk stops at this shell or
        /// after 64 steps, so it always ends, even on very deep or unusual trees.
        /// </summary>
        private static bool IsInteractiveSource(DependencyObject source)
        {
            DependencyObject current = source;
            int depth = 0;
            // `depth++ < 64` checks the old value, so at most 64 elements are examined, the source
            // itself included.
            while (current != null && depth++ < 64)
            {
                FrameworkElement fe = current as FrameworkElement;
                if (fe != null)
                {
                    if (string.Equals(fe.Tag as string, "nodrag", StringComparison.Ordinal))
                    {
                        return true;
                    }
                    // This compares the element's own `Cursor` property, so only elements that set
                    // a hand or text-beam cursor directly count. An element that shows such a
                    // cursor only through an ancestor is caught when the walk reaches that
                    // ancestor.
                    if (fe.Cursor == Cursors.Hand || fe.Cursor == Cursors.IBeam)
                    {
                        return true;
                    }
                }
                // The check runs after the element's own tag and cursor tests, so the shell itself
                // is still examined once before the walk ends.
                if (current is Shell)
                {
                    break;
                }
                current = ParentOf(current);
            }
            return false;
        }

        /// <summary>
        /// Returns the visual parent for visuals and 3D visuals and the logical parent for anything
        /// else. Content elements such as a `Run` inside a `TextBlock` are not visuals, and
        /// `VisualTreeHelper.GetParent` only accepts visuals, so the logical tree is the only way
        /// up from them.
        /// </summary>
        private static DependencyObject ParentOf(DependencyObject element)
        {
            if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
            {
                return VisualTreeHelper.GetParent(element);
            }
            return LogicalTreeHelper.GetParent(element);
        }

        /// <summary>
        /// Builds view 0. Two equal-width channel cards (output on the left, capture on the right)
        /// sit above a bar with the monitor switch and the monitor output picker.
        /// </summary>
        private Grid BuildDashboard()
        {
            Grid grid = new Grid();
            grid.Margin = new Thickness(26, 2, 26, 18);
            RowDefinition cardsRow = new RowDefinition();
            cardsRow.Height = new GridLength(1, GridUnitType.Star);
            RowDefinition barRow = new RowDefinition();
            barRow.Height = GridLength.Auto;
            grid.RowDefinitions.Add(cardsRow);
            grid.RowDefinitions.Add(barRow);

            Grid cards = new Grid();
            cards.VerticalAlignment = VerticalAlignment.Top;
            ColumnDefinition oc = new ColumnDefinition();
            oc.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition ic = new ColumnDefinition();
            ic.Width = new GridLength(1, GridUnitType.Star);
            cards.ColumnDefinitions.Add(oc);
            cards.ColumnDefinitions.Add(ic);

            // The 9-pixel inner margins on each card add up to an 18-pixel gap between the two
            // cards.
            Border outCard = BuildChannelCard(false);
            outCard.Margin = new Thickness(0, 0, 9, 0);
            cards.Children.Add(outCard);
            Border inCard = BuildChannelCard(true);
            inCard.Margin = new Thickness(9, 0, 0, 0);
            Grid.SetColumn(inCard, 1);
            cards.Children.Add(inCard);

            grid.Children.Add(cards);

            Border bar = new Border();
            bar.Margin = new Thickness(0, 14, 0, 0);
            bar.Padding = new Thickness(20, 12, 16, 12);
            bar.CornerRadius = new CornerRadius(18);
            bar.Background = Palette.B(_p.CardBg);
            bar.BorderBrush = Palette.B(_p.CardBorder);
            bar.BorderThickness = new Thickness(1);

            Grid barGrid = new Grid();
            ColumnDefinition left = new ColumnDefinition();
            left.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition right = new ColumnDefinition();
            right.Width = GridLength.Auto;
            barGrid.ColumnDefinitions.Add(left);
            barGrid.ColumnDefinitions.Add(right);

            StackPanel monitorInline = new StackPanel();
            monitorInline.Orientation = Orientation.Horizontal;
            monitorInline.VerticalAlignment = VerticalAlignment.Center;
            _dashMonitor = new ToggleSwitch();
            _dashMonitor.Width = 50;
            _dashMonitor.Height = 28;
            _dashMonitor.Palette = _p;
            _dashMonitor.VerticalAlignment = VerticalAlignment.Center;
            // After toggling, `SyncFromEngine` pushes the controller's actual `MonitorOn` back
            // into this switch, the monitor-view switch, the power button and the badges, so all
            // of them agree even if the controller ends in a different state.
            _dashMonitor.Toggled += delegate { _c.SetMonitor(_dashMonitor.IsOn); SyncFromEngine(); };
            TextBlock monitorLabel = Ui.Label(Loc.T("monitor.toggle"), 12.5, Palette.B(_p.TextPrimary), FontWeights.SemiBold);
            monitorLabel.VerticalAlignment = VerticalAlignment.Center;
            monitorLabel.Margin = new Thickness(12, 0, 0, 0);
            monitorInline.Children.Add(_dashMonitor);
            monitorInline.Children.Add(monitorLabel);
            barGrid.Children.Add(monitorInline);

            StackPanel outputInline = new StackPanel();
            outputInline.Orientation = Orientation.Horizontal;
            outputInline.VerticalAlignment = VerticalAlignment.Center;
            TextBlock outLabel = Ui.Label(Loc.T("monitor.output"), 11, Palette.B(_p.TextMuted), FontWeights.SemiBold);
            outLabel.VerticalAlignment = VerticalAlignment.Center;
            outLabel.Margin = new Thickness(0, 0, 10, 0);
            outputInline.Children.Add(outLabel);
            _monitorOutPicker = new DevicePicker(_p);
            _monitorOutPicker.Width = 250;
            // The monitor output picker starts on the saved monitor device. If none is saved it
            // starts on the current render device (see `MonitorSelectionId`).
            _monitorOutPicker.SetDevices(_c.RenderDevices, MonitorSelectionId);
            // The choice is written to the controller, and `SyncFromEngine` then refreshes the
            // routing label and resets all pickers from the controller's lists.
            _monitorOutPicker.SelectionChanged += delegate { _c.MonitorOutputId = _monitorOutPicker.SelectedId; SyncFromEngine(); };
            outputInline.Children.Add(_monitorOutPicker);
            Grid.SetColumn(outputInline, 1);
            barGrid.Children.Add(outputInline);

            bar.Child = barGrid;
            Grid.SetRow(bar, 1);
            grid.Children.Add(bar);
            return grid;
        }

        /// <summary>
        /// Builds one device card. The `capture` flag switches every controller member it reads and
        /// writes between the capture and render sides and decides which shell fields the new
        /// controls are stored in. Only the capture card gets the boost area.
        /// </summary>
        private Border BuildChannelCard(bool capture)
        {
            StackPanel body;
            Border card = Ui.Card(_p, out body, 20);

            Grid header = new Grid();
            ColumnDefinition left = new ColumnDefinition();
            left.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition right = new ColumnDefinition();
            right.Width = GridLength.Auto;
            header.ColumnDefinitions.Add(left);
            header.ColumnDefinitions.Add(right);

            StackPanel titles = new StackPanel();
            Path icon = Icons.Create(capture
                ? Icons.Mic
                : Icons.Speaker,
                Palette.B(capture ? _p.Accent2 : _p.Accent), 15, 1.7);
            icon.Margin = new Thickness(0, 0, 8, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            StackPanel titleLine = new StackPanel();
            titleLine.Orientation = Orientation.Horizontal;
            titleLine.Children.Add(icon);
            TextBlock t1 = Ui.Label(Loc.T(capture ? "in.title" : "out.title"), 12.5, Palette.B(_p.TextSecondary), FontWeights.Bold);
            t1.VerticalAlignment = VerticalAlignment.Center;
            titleLine.Children.Add(t1);
            titles.Children.Add(titleLine);
            TextBlock t2 = Ui.Label(Loc.T(capture ? "in.sub" : "out.sub"), 10.5, Palette.B(_p.TextMuted), FontWeights.Normal);
            t2.Margin = new Thickness(23, 2, 0, 0);
            titles.Children.Add(t2);
            header.Children.Add(titles);

            // The "default" chip is added unconditionally as a static label; nothing here checks
            // whether the selected device really is the system default.
            Border dfl = Ui.Chip(Loc.T("common.default"), _p, capture ? _p.Accent2 : _p.Accent, true);
            Grid.SetColumn(dfl, 1);
            dfl.VerticalAlignment = VerticalAlignment.Top;
            header.Children.Add(dfl);

            body.Children.Add(header);

            DevicePicker picker = new DevicePicker(_p);
            picker.Margin = new Thickness(0, 14, 0, 0);
            // The picker's starting selection is the controller's current render or capture id.
            // `SyncFromEngine` calls `SetDevices` again later with fresh lists.
            picker.SetDevices(capture ? _c.CaptureDevices : _c.RenderDevices, capture ? _c.CaptureId : _c.RenderId);
            picker.SelectionChanged += delegate
            {
                if (capture) { _c.SelectCapture(picker.SelectedId); }
                else { _c.SelectRender(picker.SelectedId); }
                SyncFromEngine();
            };
            // The picker calls this with a device id to make it the system default for the
            // matching direction. It always reports success after the controller call and a
            // resync.
            picker.DefaultRequested = delegate(string id)
            {
                _c.SetDefaultDevice(id, capture);
                SyncFromEngine();
                return true;
            };
            // The picker is kept in a field so `SyncFromEngine` can refill it when devices or the
            // selection change.
            if (capture) { _inPicker = picker; } else { _outPicker = picker; }
            body.Children.Add(picker);

            Grid controls = new Grid();
            controls.Margin = new Thickness(0, 10, 0, 6);
            ColumnDefinition dialCol = new ColumnDefinition();
            dialCol.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition meterCol = new ColumnDefinition();
            meterCol.Width = GridLength.Auto;
            controls.ColumnDefinitions.Add(dialCol);
            controls.ColumnDefinitions.Add(meterCol);

            VolumeDial dial = new VolumeDial();
            dial.Palette = _p;
            dial.Width = 196;
            dial.Height = 196;
            dial.HorizontalAlignment = HorizontalAlignment.Center;
            // The dial starts from the controller volume. Turning it writes straight back through
            // the setter without a resync, so dragging does not make every control redraw.
            dial.Value = capture ? _c.CaptureVolume : _c.RenderVolume;
            dial.Caption = Loc.T("common.volume");
            dial.ValueChanged += delegate
            {
                if (capture) { _c.CaptureVolume = dial.Value; }
                else { _c.RenderVolume = dial.Value; }
            };
            if (capture) { _inDial = dial; } else { _outDial = dial; }
            controls.Children.Add(dial);

            LevelMeter meter = new LevelMeter();
            meter.Palette = _p;
            // A vertical 168-pixel meter sits beside the dial. `Tick` feeds it the render or
            // capture peak through `SetMeter`.
            meter.Vertical = true;
            meter.Width = 26;
            meter.Height = 168;
            meter.VerticalAlignment = VerticalAlignment.Center;
            meter.HorizontalAlignment = HorizontalAlignment.Right;
            meter.Margin = new Thickness(0, 0, 4, 0);
            if (capture) { _inMeter = meter; } else { _outMeter = meter; }
            Grid.SetColumn(meter, 1);
            controls.Children.Add(meter);

            body.Children.Add(controls);

            // This bordered pill acts as the mute button. Its hand cursor lets
            // `IsInteractiveSource` and the user both treat it as clickable.
            Border muteButton = new Border();
            muteButton.CornerRadius = new CornerRadius(999);
            muteButton.Background = Palette.B(_p.ElevatedBg);
            muteButton.BorderBrush = Palette.B(_p.CardBorder);
            muteButton.BorderThickness = new Thickness(1);
            muteButton.Padding = new Thickness(16, 7, 18, 7);
            muteButton.HorizontalAlignment = HorizontalAlignment.Center;
            muteButton.Cursor = Cursors.Hand;

            StackPanel muteContent = new StackPanel();
            muteContent.Orientation = Orientation.Horizontal;
            Path muteIcon = Icons.Create(Icons.Speaker,
                Palette.B(_p.TextSecondary), 15, 1.7);
            muteIcon.Margin = new Thickness(0, 0, 8, 0);
            muteIcon.VerticalAlignment = VerticalAlignment.Center;
            TextBlock muteText = Ui.Label(Loc.T("common.mute"), 11.5, Palette.B(_p.TextSecondary), FontWeights.SemiBold);
            muteText.VerticalAlignment = VerticalAlignment.Center;
            muteContent.Children.Add(muteIcon);
            muteContent.Children.Add(muteText);
            muteButton.Child = muteContent;
            // Flips the controller's mute flag and resyncs. `UpdateMute` then recolors the button
            // and switches its icon and text between mute and unmute.
            muteButton.MouseLeftButtonUp += delegate
            {
                if (capture) { _c.CaptureMuted = !_c.CaptureMuted; }
                else { _c.RenderMuted = !_c.RenderMuted; }
                SyncFromEngine();
            };
            // The button, icon and text are stored per side because `SyncFromEngine` redraws both
            // mute buttons on every call.
            if (capture)
            {
                _inMute = muteButton;
                _inMuteIcon = muteIcon;
                _inMuteText = muteText;
            }
            else
            {
                _outMute = muteButton;
                _outMuteIcon = muteIcon;
                _outMuteText = muteText;
            }
            body.Children.Add(muteButton);

            if (capture)
            {
                body.Children.Add(BuildBoostArea());
            }

            return card;
        }

        /// <summary>
        /// Creates the empty boost container, fills it once and returns it. The container survives
        /// later refreshes; only its children are replaced.
        /// </summary>
        private UIElement BuildBoostArea()
        {
            _boostArea = new StackPanel();
            _boostArea.Margin = new Thickness(0, 12, 0, 0);
            RefreshBoostArea();
            return _boostArea;
        }

        /// <summary>
        /// Redraws the microphone boost chips from `_c.CaptureBoost`. It shows a note instead of
        /// chips when boost is unsupported, and otherwise shows one chip per offered level.
        /// Clicking a chip sets that level and redraws the area so the current choice is marked.
        /// </summary>
        private void RefreshBoostArea()
        {
            // This guard lets `OnDevicesChanged` call the method safely before the dashboard has
            // been built.
            if (_boostArea == null)
            {
                return;
            }
            _boostArea.Children.Clear();

            Audio.BoostInfo info = _c.CaptureBoost;
            TextBlock title = Ui.Label(Loc.T("boost.title"), 10.5, Palette.B(_p.TextMuted), FontWeights.Bold);
            title.Margin = new Thickness(2, 0, 0, 6);
            _boostArea.Children.Add(title);

            if (!info.Supported)
            {
                TextBlock note = Ui.Label(Loc.T("boost.unsupported"), 10.5, Palette.B(_p.TextMuted), FontWeights.Normal);
                note.Margin = new Thickness(2, 0, 0, 0);
                _boostArea.Children.Add(note);
                return;
            }

            StackPanel row = new StackPanel();
            row.Orientation = Orientation.Horizontal;
            // The offered levels are 0, 10 and 20 dB, keeping only those more than 0.5 dB below
            // the device maximum, followed by the maximum itself. For MaxDb 20 that gives 0, 10,
            // 20; for 30 it gives 0, 10, 20, 30; for 6 it gives 0, 6. For a maximum of 0 only the
            // single 0 appears, because 0 is not below -0.5 and then the maximum 0 is added.
            List<float> options = new List<float>();
            foreach (float presetValue in new[] { 0f, 10f, 20f })
            {
                if (presetValue < info.MaxDb - 0.5f)
                {
                    options.Add(presetValue);
                }
            }
            options.Add(info.MaxDb);
            for (int n = 0; n < options.Count; n++)
            {
                float target = options[n];
                // Values up to 0.01 dB show as "+0 dB", and the rest are rounded to whole
                // decibels, so 6.3 shows as "+6 dB".
                string text = target <= 0.01f ? "+0 dB" : string.Format("+{0:F0} dB", target);
                // The last argument is false only for a chip within 1.5 dB of the current boost.
                // At a current boost of 9.8 dB, the 10 dB chip gets false and every other chip
                // gets true.
                Border chip = Ui.Chip(text, _p, _p.Accent, System.Math.Abs(info.CurrentDb - target) >= 1.5f);
                chip.Margin = new Thickness(0, 0, 6, 0);
                chip.Cursor = Cursors.Hand;
                // `target` is declared inside the loop body, so each chip's handler keeps its own
                // level instead of sharing the last one.
                chip.MouseLeftButtonUp += delegate
                {
                    _c.SetBoost(target);
                    RefreshBoostArea();
                };
                row.Children.Add(chip);
            }
            _boostArea.Children.Add(row);
        }

        /// <summary>
        /// Builds view 1. On the left are the title, the large power button, the gain knob and a
        /// switch card. On the right, a stack holds the meters card (levels, latency, buffer,
        /// routing, warning, waveform) and the DSP card.
        /// </summary>
        private Grid BuildMonitor()
        {
            Grid grid = new Grid();
            grid.Margin = new Thickness(26, 2, 26, 18);
            ColumnDefinition left = new ColumnDefinition();
            left.Width = new GridLength(5, GridUnitType.Star);
            ColumnDefinition right = new ColumnDefinition();
            right.Width = new GridLength(6, GridUnitType.Star);
            grid.ColumnDefinitions.Add(left);
            grid.ColumnDefinitions.Add(right);

            StackPanel controls = new StackPanel();
            controls.Margin = new Thickness(0, 0, 12, 0);
            TextBlock title = Ui.Label(Loc.T("monitor.title"), 24, Palette.B(_p.TextPrimary), FontWeights.Bold);
            title.FontFamily = Ui.DisplayFont;
            controls.Children.Add(title);
            TextBlock sub = Ui.Label(Loc.T("monitor.sub"), 11.5, Palette.B(_p.TextMuted), FontWeights.Normal);
            sub.Margin = new Thickness(1, 2, 0, 18);
            controls.Children.Add(sub);

            Grid powerStack = new Grid();
            powerStack.Height = 210;
            _powerButton = new Border();
            _powerButton.Width = 150;
            _powerButton.Height = 150;
            _powerButton.CornerRadius = new CornerRadius(75);
            _powerButton.Background = Palette.B(_p.ElevatedBg);
            _powerButton.BorderBrush = Palette.B(_p.CardBorder);
            _powerButton.BorderThickness = new Thickness(1);
            _powerButton.HorizontalAlignment = HorizontalAlignment.Center;
            _powerButton.VerticalAlignment = VerticalAlignment.Top;
            _powerButton.Cursor = Cursors.Hand;
            _powerButton.Effect = Ui.Glow(_p.Accent, 40, 0.25);

            _powerIcon = Icons.Create(Icons.Power,
                Palette.B(_p.TextSecondary), 58, 3.0);
            _powerIcon.HorizontalAlignment = HorizontalAlignment.Center;
            _powerIcon.VerticalAlignment = VerticalAlignment.Center;
            _powerButton.Child = _powerIcon;
            // The power button toggles monitoring from the controller's current state rather than
            // from how the button looks, then resyncs so the button's colors and glow follow that
            // state.
            _powerButton.MouseLeftButtonUp += delegate { _c.SetMonitor(!_c.MonitorOn); SyncFromEngine(); };
            powerStack.Children.Add(_powerButton);

            _powerState = Ui.Label(Loc.T("common.off"), 12, Palette.B(_p.TextMuted), FontWeights.SemiBold);
            _powerState.HorizontalAlignment = HorizontalAlignment.Center;
            _powerState.VerticalAlignment = VerticalAlignment.Bottom;
            powerStack.Children.Add(_powerState);
            controls.Children.Add(powerStack);

            Grid gainStack = new Grid();
            gainStack.Height = 188;
            gainStack.Margin = new Thickness(0, 4, 0, 0);
            _gainKnob = new GainKnob();
            _gainKnob.Palette = _p;
            _gainKnob.Width = 178;
            _gainKnob.Height = 178;
            // The gain knob allows 0 to 24 dB and writes each change straight to `_c.GainDb`
            // without a resync.
            _gainKnob.Maximum = 24;
            _gainKnob.Value = _c.GainDb;
            _gainKnob.HorizontalAlignment = HorizontalAlignment.Center;
            _gainKnob.VerticalAlignment = VerticalAlignment.Top;
            _gainKnob.ValueChanged += delegate { _c.GainDb = _gainKnob.Value; };
            gainStack.Children.Add(_gainKnob);
            TextBlock gainLabel = Ui.Label(Loc.T("monitor.gain"), 10.5, Palette.B(_p.TextMuted), FontWeights.Bold);
            gainLabel.HorizontalAlignment = HorizontalAlignment.Center;
            gainLabel.VerticalAlignment = VerticalAlignment.Bottom;
            gainStack.Children.Add(gainLabel);
            controls.Children.Add(gainStack);

            Border toggleCard = new Border();
            toggleCard.CornerRadius = new CornerRadius(14);
            toggleCard.Background = Palette.B(_p.CardBg);
            toggleCard.BorderBrush = Palette.B(_p.CardBorder);
            toggleCard.BorderThickness = new Thickness(1);
            toggleCard.Padding = new Thickness(16, 10, 16, 10);
            toggleCard.Margin = new Thickness(0, 16, 0, 0);
            Grid toggleGrid = new Grid();
            ColumnDefinition a = new ColumnDefinition();
            a.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition b = new ColumnDefinition();
            b.Width = GridLength.Auto;
            toggleGrid.ColumnDefinitions.Add(a);
            toggleGrid.ColumnDefinitions.Add(b);
            StackPanel texts = new StackPanel();
            texts.Children.Add(Ui.Label(Loc.T("monitor.toggle"), 12, Palette.B(_p.TextPrimary), FontWeights.SemiBold));
            _monBadge = new Border();
            _monBadge.CornerRadius = new CornerRadius(999);
            _monBadge.Padding = new Thickness(8, 2, 8, 2);
            _monBadge.Margin = new Thickness(0, 4, 0, 0);
            _monBadge.HorizontalAlignment = HorizontalAlignment.Left;
            _monBadgeText = Ui.Label(Loc.T("monitor.idle"), 10, Palette.B(_p.TextMuted), FontWeights.SemiBold);
            _monBadge.Child = _monBadgeText;
            texts.Children.Add(_monBadge);
            toggleGrid.Children.Add(texts);
            _monToggle = new ToggleSwitch();
            _monToggle.Width = 50;
            _monToggle.Height = 28;
            _monToggle.Palette = _p;
            _monToggle.VerticalAlignment = VerticalAlignment.Center;
            // This switch and the dashboard switch both call `SetMonitor` and then
            // `SyncFromEngine`. That is how each one learns about the other's change.
            _monToggle.Toggled += delegate { _c.SetMonitor(_monToggle.IsOn); SyncFromEngine(); };
            Grid.SetColumn(_monToggle, 1);
            toggleGrid.Children.Add(_monToggle);
            toggleCard.Child = toggleGrid;
            controls.Children.Add(toggleCard);

            Grid.SetColumn(controls, 0);
            grid.Children.Add(controls);

            StackPanel meters;
            // `meters` is filled further down after the card has already been placed in
            // `rightColumn`. That works because only the card is added to `rightColumn`; the stack
            // panel inside it is filled in afterwards.
            Border card = Ui.Card(_p, out meters, 22);
            card.Margin = new Thickness(12, 0, 0, 0);

            StackPanel rightColumn = new StackPanel();
            rightColumn.Margin = new Thickness(12, 0, 0, 0);
            rightColumn.Children.Add(card);
            // The DSP card's body is received into the `_dspBody` field before `BuildDspPanel`
            // runs, because that method fills `_dspBody` and returns early while it is null.
            Border dspCard = Ui.Card(_p, out _dspBody, 20);
            dspCard.Margin = new Thickness(0, 12, 0, 0);
            BuildDspPanel();
            rightColumn.Children.Add(dspCard);
            Grid.SetColumn(rightColumn, 1);

            meters.Children.Add(SectionHeader(Loc.T("monitor.inLevel"), _p.Accent2));
            _monIn = new LevelMeter();
            _monIn.Palette = _p;
            _monIn.Height = 16;
            _monIn.Margin = new Thickness(0, 6, 0, 16);
            meters.Children.Add(_monIn);

            meters.Children.Add(SectionHeader(Loc.T("monitor.outLevel"), _p.Accent));
            _monOut = new LevelMeter();
            _monOut.Palette = _p;
            _monOut.Height = 16;
            _monOut.Margin = new Thickness(0, 6, 0, 16);
            meters.Children.Add(_monOut);

            meters.Children.Add(Ui.Divider(_p, 4));

            StackPanel stats = new StackPanel();
            stats.Orientation = Orientation.Horizontal;
            stats.Margin = new Thickness(0, 6, 0, 10);
            Border latBox = new Border();
            latBox.CornerRadius = new CornerRadius(12);
            latBox.Background = Palette.B(_p.ElevatedBg);
            latBox.BorderBrush = Palette.B(_p.CardBorder);
            latBox.BorderThickness = new Thickness(1);
            latBox.Padding = new Thickness(12, 7, 12, 7);
            latBox.Margin = new Thickness(0, 0, 8, 0);
            StackPanel latInner = new StackPanel();
            latInner.Orientation = Orientation.Horizontal;
            latInner.Children.Add(Ui.Label(Loc.T("monitor.latency"), 10.5, Palette.B(_p.TextMuted), FontWeights.SemiBold));
            _latencyValue = Ui.Label("0 ms", 12, Palette.B(_p.TextPrimary), FontWeights.SemiBold);
            _latencyValue.Margin = new Thickness(8, 0, 0, 0);
            latInner.Children.Add(_latencyValue);
            latBox.Child = latInner;
            stats.Children.Add(latBox);
            Border bufBox = new Border();
            bufBox.CornerRadius = new CornerRadius(12);
            bufBox.Background = Palette.B(_p.ElevatedBg);
            bufBox.BorderBrush = Palette.B(_p.CardBorder);
            bufBox.BorderThickness = new Thickness(1);
            bufBox.Padding = new Thickness(12, 7, 12, 7);
            StackPanel bufInner = new StackPanel();
            bufInner.Orientation = Orientation.Horizontal;
            bufInner.Children.Add(Ui.Label(Loc.T("monitor.buffer"), 10.5, Palette.B(_p.TextMuted), FontWeights.SemiBold));
            // The buffer size comes from prefs. `SyncFromEngine` rewrites it, and `Tick` also uses
            // it as the header fallback when no live latency is known.
            _bufferValue = Ui.Label(_c.Prefs.BufferMs + " ms", 12, Palette.B(_p.TextPrimary), FontWeights.SemiBold);
            _bufferValue.Margin = new Thickness(8, 0, 0, 0);
            bufInner.Children.Add(_bufferValue);
            bufBox.Child = bufInner;
            stats.Children.Add(bufBox);
            meters.Children.Add(stats);

            meters.Children.Add(SectionHeader(Loc.T("monitor.routing"), _p.TextMuted));
            Grid route = new Grid();
            route.Margin = new Thickness(0, 6, 0, 14);
            ColumnDefinition ra = new ColumnDefinition();
            ra.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition rb = new ColumnDefinition();
            rb.Width = GridLength.Auto;
            ColumnDefinition rc = new ColumnDefinition();
            rc.Width = new GridLength(1, GridUnitType.Star);
            route.ColumnDefinitions.Add(ra);
            route.ColumnDefinitions.Add(rb);
            route.ColumnDefinitions.Add(rc);
            // The routing row shows the capture device name, an arrow and the monitor output name
            // in boxes of equal star width. Long names are trimmed with an ellipsis inside
            // `RouteBox`.
            _routeIn = RouteBox(_c.CaptureDeviceName, out _routeInLabel);
            route.Children.Add(_routeIn);
            TextBlock arrow = Ui.Label("→", 15, Palette.B(_p.Accent2), FontWeights.Bold);
            arrow.Margin = new Thickness(10, 0, 10, 0);
            arrow.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(arrow, 1);
            route.Children.Add(arrow);
            _routeOut = RouteBox(_c.MonitorOutputName, out _routeOutLabel);
            Grid.SetColumn(_routeOut, 2);
            route.Children.Add(_routeOut);
            meters.Children.Add(route);

            Border warn = new Border();
            warn.CornerRadius = new CornerRadius(12);
            warn.Background = Ui.Alpha(_p.Warn, 28);
            warn.BorderBrush = Ui.Alpha(_p.Warn, 100);
            warn.BorderThickness = new Thickness(1);
            warn.Padding = new Thickness(12, 9, 12, 9);
            warn.Margin = new Thickness(0, 0, 0, 14);
            StackPanel warnInner = new StackPanel();
            warnInner.Orientation = Orientation.Horizontal;
            Path warnIcon = Icons.Create(Icons.Headphones,
                Palette.B(_p.Warn), 15, 1.7);
            warnIcon.Margin = new Thickness(0, 0, 9, 0);
            warnIcon.VerticalAlignment = VerticalAlignment.Center;
            warnInner.Children.Add(warnIcon);
            TextBlock warnText = Ui.Label(Loc.T("monitor.warnShort"), 11, Palette.B(_p.Warn), FontWeights.SemiBold);
            warnText.VerticalAlignment = VerticalAlignment.Center;
            warnInner.Children.Add(warnText);
            warn.Child = warnInner;
            meters.Children.Add(warn);

            // The waveform is fed one value per `Tick` while the monitor view is visible, or a
            // burst of fixed samples by `PrepareSnapshot`.
            _wave = new WaveformView();
            _wave.Palette = _p;
            _wave.Height = 86;
            meters.Children.Add(_wave);

            grid.Children.Add(rightColumn);
            return grid;
        }

        /// <summary>
        /// Refills the DSP card from the current prefs: a header with the EQ switch, three EQ band
        /// sliders, the gate header with its switch and the threshold slider. Every handler writes
        /// the pref first and then calls `_c.ApplyDsp(true)`, so the engine always reads the values
        /// that were just stored.
        /// </summary>
        private void BuildDspPanel()
        {
            if (_dspBody == null) { return; }
            _dspBody.Children.Clear();

            Grid head = new Grid();
            ColumnDefinition hl = new ColumnDefinition();
            hl.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition hr = new ColumnDefinition();
            hr.Width = GridLength.Auto;
            head.ColumnDefinitions.Add(hl);
            head.ColumnDefinitions.Add(hr);
            StackPanel hText = new StackPanel();
            hText.Children.Add(SectionHeader(Loc.T("dsp.title"), _p.Accent));
            TextBlock sub = Ui.Label(Loc.T("dsp.sub"), 10, Palette.B(_p.TextMuted), FontWeights.Normal);
            sub.Margin = new Thickness(14, 2, 0, 0);
            hText.Children.Add(sub);
            head.Children.Add(hText);
            _eqToggle = new ToggleSwitch();
            _eqToggle.Width = 44;
            _eqToggle.Height = 24;
            _eqToggle.Palette = _p;
            // The switch is set from prefs through `SetState` before the `Toggled` handler is
            // attached, so the start-up state does not run the handler.
            _eqToggle.SetState(_c.Prefs.EqEnabled, false);
            _eqToggle.VerticalAlignment = VerticalAlignment.Center;
            // Switching the EQ stores the pref, reapplies DSP, and updates the dimming of the band
            // rows through `SyncDspLabels`.
            _eqToggle.Toggled += delegate
            {
                _c.Prefs.EqEnabled = _eqToggle.IsOn;
                _c.ApplyDsp(true);
                SyncDspLabels();
            };
            Grid.SetColumn(_eqToggle, 1);
            head.Children.Add(_eqToggle);
            _dspBody.Children.Add(head);

            // The band rows share one builder. Each passes a lambda that stores its own pref, so
            // `EqRow` does not need to know which band it serves.
            _lowSlider = EqRow(_dspBody, Loc.T("dsp.low"), _c.Prefs.LowGainDb, out _lowValue, delegate(double value)
            {
                _c.Prefs.LowGainDb = value;
                _c.ApplyDsp(true);
            });
            _midSlider = EqRow(_dspBody, Loc.T("dsp.mid"), _c.Prefs.MidGainDb, out _midValue, delegate(double value)
            {
                _c.Prefs.MidGainDb = value;
                _c.ApplyDsp(true);
            });
            _highSlider = EqRow(_dspBody, Loc.T("dsp.high"), _c.Prefs.HighGainDb, out _highValue, delegate(double value)
            {
                _c.Prefs.HighGainDb = value;
                _c.ApplyDsp(true);
            });

            Grid gateHead = new Grid();
            gateHead.Margin = new Thickness(0, 10, 0, 4);
            ColumnDefinition gl = new ColumnDefinition();
            gl.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition gr = new ColumnDefinition();
            gr.Width = GridLength.Auto;
            gateHead.ColumnDefinitions.Add(gl);
            gateHead.ColumnDefinitions.Add(gr);
            TextBlock gateTitle = Ui.Label(Loc.T("dsp.gate"), 11.5, Palette.B(_p.TextSecondary), FontWeights.SemiBold);
            gateTitle.VerticalAlignment = VerticalAlignment.Center;
            gateHead.Children.Add(gateTitle);
            _gateToggle = new ToggleSwitch();
            _gateToggle.Width = 44;
            _gateToggle.Height = 24;
            _gateToggle.Palette = _p;
            _gateToggle.SetState(_c.Prefs.GateEnabled, false);
            _gateToggle.VerticalAlignment = VerticalAlignment.Center;
            _gateToggle.Toggled += delegate
            {
                _c.Prefs.GateEnabled = _gateToggle.IsOn;
                _c.ApplyDsp(true);
                SyncDspLabels();
            };
            Grid.SetColumn(_gateToggle, 1);
            gateHead.Children.Add(_gateToggle);
            _dspBody.Children.Add(gateHead);

            // The threshold row has no callback argument, because its handler writes
            // `GateThresholdDb` itself.
            _gateSlider = ThresholdRow(_dspBody, _c.Prefs.GateThresholdDb, out _gateValue);

            // The final `SyncDspLabels` sets the correct texts and dimming once all rows exist,
            // since the rows were built with full opacity.
            SyncDspLabels();
        }

        /// <summary>
        /// Builds a three-column row with a 56-pixel name, a slider and a 54-pixel value text, adds
        /// it to `host` and returns the slider. The value text is returned through `valueText` so
        /// the caller can keep it for `SyncDspLabels`.
        /// </summary>
        private HSlider EqRow(Panel host, string label, double value, out TextBlock valueText, Action<double> onChange)
        {
            Grid row = new Grid();
            row.Margin = new Thickness(0, 5, 0, 0);
            ColumnDefinition a = new ColumnDefinition();
            a.Width = new GridLength(56);
            ColumnDefinition b = new ColumnDefinition();
            b.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition c = new ColumnDefinition();
            c.Width = new GridLength(54);
            row.ColumnDefinitions.Add(a);
            row.ColumnDefinitions.Add(b);
            row.ColumnDefinitions.Add(c);

            TextBlock name = Ui.Label(label, 10.5, Palette.B(_p.TextMuted), FontWeights.SemiBold);
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);

            HSlider slider = new HSlider();
            slider.Palette = _p;
            // The band sliders run from -12 to +12 dB with a center origin, so 0 dB sits in the
            // middle of the track.
            slider.Minimum = -12;
            slider.Maximum = 12;
            slider.CenterOrigin = true;
            // The value is set before `ValueChanged` is attached, so building the row does not
            // write prefs or reapply DSP.
            slider.Value = value;
            slider.VerticalAlignment = VerticalAlignment.Center;
            // Each move runs the band's callback (store the pref and apply DSP) and then refreshes
            // all DSP texts, not just this row's.
            slider.ValueChanged += delegate { onChange(slider.Value); SyncDspLabels(); };
            Grid.SetColumn(slider, 1);
            row.Children.Add(slider);

            valueText = Ui.Label(FormatDb(value), 10.5, Palette.B(_p.TextSecondary), FontWeights.SemiBold);
            valueText.TextAlignment = TextAlignment.Right;
            valueText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(valueText, 2);
            row.Children.Add(valueText);

            host.Children.Add(row);
            return slider;
        }

        /// <summary>
        /// Same layout as `EqRow`, but for the gate threshold. It has a fixed label, and its
        /// handler writes `GateThresholdDb` itself.
        /// </summary>
        private HSlider ThresholdRow(Panel host, double value, out TextBlock valueText)
        {
            Grid row = new Grid();
            row.Margin = new Thickness(0, 2, 0, 0);
            ColumnDefinition a = new ColumnDefinition();
            a.Width = new GridLength(56);
            ColumnDefinition b = new ColumnDefinition();
            b.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition c = new ColumnDefinition();
            c.Width = new GridLength(54);
            row.ColumnDefinitions.Add(a);
            row.ColumnDefinitions.Add(b);
            row.ColumnDefinitions.Add(c);

            TextBlock name = Ui.Label(Loc.T("dsp.threshold"), 10.5, Palette.B(_p.TextMuted), FontWeights.SemiBold);
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);

            HSlider slider = new HSlider();
            slider.Palette = _p;
            // The threshold range is -80 to -6 dB, without a center origin, so the fill grows from
            // the left end of the track.
            slider.Minimum = -80;
            slider.Maximum = -6;
            slider.Value = value;
            slider.VerticalAlignment = VerticalAlignment.Center;
            slider.ValueChanged += delegate { _c.Prefs.GateThresholdDb = slider.Value; _c.ApplyDsp(true); SyncDspLabels(); };
            Grid.SetColumn(slider, 1);
            row.Children.Add(slider);

            valueText = Ui.Label(FormatDb(value), 10.5, Palette.B(_p.TextSecondary), FontWeights.SemiBold);
            valueText.TextAlignment = TextAlignment.Right;
            valueText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(valueText, 2);
            row.Children.Add(valueText);

            host.Children.Add(row);
            return slider;
        }

        /// <summary>
        /// Rewrites the band and threshold value texts from prefs, then dims each group when it is
        /// turned off. Value texts drop to 0.45 opacity and sliders to 0.5. The group's values stay
        /// visible and can still be changed while it is off.
        /// </summary>
        private void SyncDspLabels()
        {
            bool eq = _c.Prefs.EqEnabled;
            bool gate = _c.Prefs.GateEnabled;
            // The null checks let this run before the rows exist. The low, mid and high fields are
            // assumed to be set together, because `BuildDspPanel` creates all three in sequence.
            if (_lowValue != null)
            {
                _lowValue.Text = FormatDb(_c.Prefs.LowGainDb);
                _lowValue.Opacity = eq ? 1.0 : 0.45;
                _midValue.Text = FormatDb(_c.Prefs.MidGainDb);
                _midValue.Opacity = eq ? 1.0 : 0.45;
                _highValue.Text = FormatDb(_c.Prefs.HighGainDb);
                _highValue.Opacity = eq ? 1.0 : 0.45;
                _lowSlider.Opacity = eq ? 1.0 : 0.5;
                _midSlider.Opacity = eq ? 1.0 : 0.5;
                _highSlider.Opacity = eq ? 1.0 : 0.5;
            }
            if (_gateValue != null)
            {
                _gateValue.Text = FormatDb(_c.Prefs.GateThresholdDb);
                _gateValue.Opacity = gate ? 1.0 : 0.45;
                _gateSlider.Opacity = gate ? 1.0 : 0.5;
            }
        }

        /// <summary>
        /// Formats decibels rounded to whole numbers, with a plus sign only for positive values: 3
        /// gives "+3 dB", 0 gives "0 dB" and -4.6 gives "-5 dB".
        /// </summary>
        private static string FormatDb(double value)
        {
            return (value > 0 ? "+" : "") + value.ToString("F0") + " dB";
        }

        /// <summary>
        /// Wraps a centered, ellipsis-trimmed label in a rounded box and returns the label through
        /// `label`, so `SyncFromEngine` can change the device name later without rebuilding the
        /// box.
        /// </summary>
        private Border RouteBox(string text, out TextBlock label)
        {
            label = Ui.Label(text, 11.5, Palette.B(_p.TextPrimary), FontWeights.SemiBold);
            label.TextAlignment = TextAlignment.Center;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.Padding = new Thickness(10, 9, 10, 9);
            label.VerticalAlignment = VerticalAlignment.Center;
            return new Border()
            {
                CornerRadius = new CornerRadius(10),
                Background = Palette.B(_p.ElevatedBg),
                BorderBrush = Palette.B(_p.CardBorder),
                BorderThickness = new Thickness(1),
                Child = label
            };
        }

        /// <summary>
        /// A small colored dot followed by muted bold text, used as the heading of each section in
        /// the monitor and DSP cards.
        /// </summary>
        private UIElement SectionHeader(string text, Color accent)
        {
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            Border dot = new Border();
            dot.Width = 6;
            dot.Height = 6;
            dot.CornerRadius = new CornerRadius(3);
            dot.Background = Palette.B(accent);
            dot.VerticalAlignment = VerticalAlignment.Center;
            dot.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(dot);
            panel.Children.Add(Ui.Label(text, 10.5, Palette.B(_p.TextMuted), FontWeights.Bold));
            return panel;
        }

        /// <summary>
        /// Builds view 2: a header with a session count and a refresh button, a note and the
        /// session list, all inside a scroll viewer. The scroll bar is hidden but mouse-wheel
        /// scrolling still works.
        /// </summary>
        private Grid BuildMixer()
        {
            Grid grid = new Grid();
            grid.Margin = new Thickness(26, 2, 26, 18);

            ScrollViewer scroll = new ScrollViewer();
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

            StackPanel content = new StackPanel();
            Grid head = new Grid();
            ColumnDefinition headLeft = new ColumnDefinition();
            headLeft.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition headRight = new ColumnDefinition();
            headRight.Width = GridLength.Auto;
            head.ColumnDefinitions.Add(headLeft);
            head.ColumnDefinitions.Add(headRight);

            StackPanel titles = new StackPanel();
            TextBlock title = Ui.Label(Loc.T("mixer.title"), 24, Palette.B(_p.TextPrimary), FontWeights.Bold);
            title.FontFamily = Ui.DisplayFont;
            titles.Children.Add(title);
            _mixerCount = Ui.Label("", 11.5, Palette.B(_p.TextMuted), FontWeights.Normal);
            _mixerCount.Margin = new Thickness(1, 2, 0, 0);
            titles.Children.Add(_mixerCount);
            head.Children.Add(titles);

            // The refresh button rebuilds the list on demand. `ShowView` also rebuilds it each
            // time the mixer view is opened.
            Border refresh = Ui.Button(Loc.T("mixer.refresh"), _p, false, delegate { RefreshMixerList(); }, 34);
            refresh.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(refresh, 1);
            head.Children.Add(refresh);
            content.Children.Add(head);

            TextBlock note = Ui.Label(Loc.T("mixer.sub"), 11.5, Palette.B(_p.TextMuted), FontWeights.Normal);
            note.Margin = new Thickness(1, 4, 0, 14);
            content.Children.Add(note);

            _mixerList = new StackPanel();
            content.Children.Add(_mixerList);
            scroll.Content = content;
            grid.Children.Add(scroll);

            // The list is filled once while the view is built, so it already has content before
            // the mixer view is first shown.
            RefreshMixerList();
            return grid;
        }

        /// <summary>
        /// Asks the controller for a fresh session list and rebuilds every row. A row's controls
        /// are bound to its own session object, so rebuilding is how new or closed applications are
        /// picked up.
        /// </summary>
        private void RefreshMixerList()
        {
            if (_mixerList == null)
            {
                return;
            }
            _mixerList.Children.Clear();
            List<AppSession> sessions = _c.RefreshSessions();
            if (_mixerCount != null)
            {
                // The count text is built from the format string stored under "mixer.count", with
                // the session count as argument {0}.
                _mixerCount.Text = string.Format(Loc.T("mixer.count"), sessions.Count);
            }
            // With no sessions, a single card holding the empty message takes the place of the
            // rows.
            if (sessions.Count == 0)
            {
                StackPanel body;
                Border card = Ui.Card(_p, out body, 20);
                body.Children.Add(Ui.Label(Loc.T("mixer.empty"), 12, Palette.B(_p.TextMuted), FontWeights.Normal));
                _mixerList.Children.Add(card);
                return;
            }
            for (int n = 0; n < sessions.Count; n++)
            {
                _mixerList.Children.Add(MixerRow(sessions[n]));
            }
        }

        /// <summary>
        /// Builds one card for an application session, with four columns: a 196-pixel name and
        /// status block, a star-width volume slider, a 58-pixel percentage text and an auto-width
        /// mute button. The slider and mute button act on the captured `session` directly.
        /// </summary>
        private UIElement MixerRow(AppSession session)
        {
            Border card = new Border();
            card.CornerRadius = new CornerRadius(16);
            card.Background = Palette.B(_p.CardBg);
            card.BorderBrush = Palette.B(_p.CardBorder);
            card.BorderThickness = new Thickness(1);
            card.Padding = new Thickness(16, 12, 16, 12);
            card.Margin = new Thickness(0, 0, 0, 8);

            Grid grid = new Grid();
            ColumnDefinition a = new ColumnDefinition();
            a.Width = new GridLength(196);
            ColumnDefinition b = new ColumnDefinition();
            b.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition c = new ColumnDefinition();
            c.Width = new GridLength(58);
            ColumnDefinition d = new ColumnDefinition();
            d.Width = GridLength.Auto;
            grid.ColumnDefinitions.Add(a);
            grid.ColumnDefinitions.Add(b);
            grid.ColumnDefinitions.Add(c);
            grid.ColumnDefinitions.Add(d);

            StackPanel nameStack = new StackPanel();
            StackPanel nameLine = new StackPanel();
            nameLine.Orientation = Orientation.Horizontal;
            Path icon = Icons.Create(session.IsSystemSounds
                ? Icons.Speaker
                : Icons.App,
                Palette.B(_p.TextSecondary), 13, 1.6);
            icon.Margin = new Thickness(0, 0, 7, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            nameLine.Children.Add(icon);
            TextBlock appName = Ui.Label(session.ProcessName, 12.5, Palette.B(_p.TextPrimary), FontWeights.SemiBold);
            appName.VerticalAlignment = VerticalAlignment.Center;
            appName.MaxWidth = 148;
            nameLine.Children.Add(appName);
            nameStack.Children.Add(nameLine);
            Border status = new Border();
            status.CornerRadius = new CornerRadius(999);
            status.Padding = new Thickness(8, 1, 8, 1);
            status.Margin = new Thickness(0, 4, 0, 0);
            status.HorizontalAlignment = HorizontalAlignment.Left;
            // Only `AudioSessionState.Active` counts as active. Every other state is shown with
            // the idle text in muted colors.
            bool active = session.State == AudioSessionState.Active;
            status.Background = Ui.Alpha(active ? _p.MeterLow : _p.TextMuted, 30);
            TextBlock statusText = Ui.Label(active ? Loc.T("mixer.active") : Loc.T("mixer.idle"), 9.5,
                Palette.B(active ? _p.MeterLow : _p.TextMuted), FontWeights.SemiBold);
            status.Child = statusText;
            nameStack.Children.Add(status);
            grid.Children.Add(nameStack);

            // Session volume is a 0 to 1 scalar shown as a rounded percent, so 0.456 shows as
            // "46%".
            TextBlock valueText = Ui.Label(Math.Round(session.Volume * 100) + "%", 11.5,
                Palette.B(session.Muted ? _p.TextMuted : _p.TextSecondary), FontWeights.SemiBold);
            valueText.TextAlignment = TextAlignment.Right;
            valueText.VerticalAlignment = VerticalAlignment.Center;
            HSlider slider = new HSlider();
            slider.Palette = _p;
            slider.Minimum = 0;
            slider.Maximum = 1.0;
            slider.Value = session.Volume;
            slider.Margin = new Thickness(6, 0, 10, 0);
            slider.VerticalAlignment = VerticalAlignment.Center;
            slider.Opacity = session.Muted ? 0.5 : 1.0;
            // Each slider move sets the session volume through the controller and updates only
            // this row's percent text. Nothing else is redrawn.
            slider.ValueChanged += delegate
            {
                _c.SetSessionVolume(session, slider.Value);
                valueText.Text = Math.Round(slider.Value * 100) + "%";
            };
            Grid.SetColumn(slider, 1);
            grid.Children.Add(slider);
            Grid.SetColumn(valueText, 2);
            grid.Children.Add(valueText);

            Border mute = new Border();
            mute.Width = 34;
            mute.Height = 34;
            mute.CornerRadius = new CornerRadius(17);
            mute.Cursor = Cursors.Hand;
            mute.Background = session.Muted ? Ui.Alpha(_p.Danger, 70) : Palette.B(_p.ElevatedBg);
            mute.BorderBrush = session.Muted ? Ui.Alpha(_p.Danger, 140) : Palette.B(_p.CardBorder);
            mute.BorderThickness = new Thickness(1);
            Path muteIcon = Icons.Create(session.Muted
                ? Icons.SpeakerMute
                : Icons.Speaker,
                Palette.B(session.Muted ? _p.Danger : _p.TextSecondary), 15, 1.7);
            muteIcon.HorizontalAlignment = HorizontalAlignment.Center;
            muteIcon.VerticalAlignment = VerticalAlignment.Center;
            mute.Child = muteIcon;
            mute.ToolTip = Loc.T("common.mute");
            // Mute is toggled from the session's current `Muted` flag, and the row's own elements
            // are restyled in place, so the list is not rebuilt and the scroll position is kept.
            mute.MouseLeftButtonUp += delegate
            {
                bool next = !session.Muted;
                _c.SetSessionMute(session, next);
                mute.Background = next ? Ui.Alpha(_p.Danger, 70) : Palette.B(_p.ElevatedBg);
                mute.BorderBrush = next ? Ui.Alpha(_p.Danger, 140) : Palette.B(_p.CardBorder);
                muteIcon.Data = Icons.Geometry(next
                    ? Icons.SpeakerMute
                    : Icons.Speaker);
                muteIcon.Stroke = Palette.B(next ? _p.Danger : _p.TextSecondary);
                slider.Opacity = next ? 0.5 : 1.0;
                valueText.Foreground = Palette.B(next ? _p.TextMuted : _p.TextSecondary);
            };
            Grid.SetColumn(mute, 3);
            grid.Children.Add(mute);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Builds view 3: a card with a name box and a save button, followed by the saved preset
        /// list inside a scroll viewer with a hidden scroll bar.
        /// </summary>
        private Grid BuildPresets()
        {
            Grid grid = new Grid();
            grid.Margin = new Thickness(26, 2, 26, 18);
            ScrollViewer scroll = new ScrollViewer();
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

            StackPanel content = new StackPanel();
            TextBlock title = Ui.Label(Loc.T("presets.title"), 24, Palette.B(_p.TextPrimary), FontWeights.Bold);
            title.FontFamily = Ui.DisplayFont;
            content.Children.Add(title);
            TextBlock sub = Ui.Label(Loc.T("presets.sub"), 11.5, Palette.B(_p.TextMuted), FontWeights.Normal);
            sub.Margin = new Thickness(1, 2, 0, 16);
            content.Children.Add(sub);

            StackPanel saveBody;
            Border saveCard = Ui.Card(_p, out saveBody, 18);
            saveCard.Margin = new Thickness(0, 0, 0, 14);
            TextBlock saveLabel = Ui.Label(Loc.T("presets.name"), 10.5, Palette.B(_p.TextMuted), FontWeights.Bold);
            saveLabel.Margin = new Thickness(2, 0, 0, 8);
            saveBody.Children.Add(saveLabel);
            StackPanel saveRow = new StackPanel();
            saveRow.Orientation = Orientation.Horizontal;
            _presetName = Input("", 260);
            _presetName.Margin = new Thickness(0, 0, 10, 0);
            saveRow.Children.Add(_presetName);
            // Saving passes the raw text of the name box to the controller, clears the box and
            // rebuilds the list so the new preset appears.
            saveRow.Children.Add(Ui.Button(Loc.T("presets.saveCurrent"), _p, true, delegate
            {
                _c.SavePreset(_presetName.Text);
                _presetName.Text = "";
                RefreshPresetList();
            }, 38));
            saveBody.Children.Add(saveRow);
            content.Children.Add(saveCard);

            _presetList = new StackPanel();
            content.Children.Add(_presetList);
            scroll.Content = content;
            grid.Children.Add(scroll);

            // The list is filled once at build time, and `ShowView` rebuilds it each time the
            // presets view is opened.
            RefreshPresetList();
            return grid;
        }

        /// <summary>
        /// Rebuilds the preset rows from `_c.Presets`. Each row shows the name and entry count and
        /// has Apply and Delete buttons bound to the row's list index. With no presets it shows the
        /// empty message instead.
        /// </summary>
        private void RefreshPresetList()
        {
            if (_presetList == null)
            {
                return;
            }
            _presetList.Children.Clear();
            List<Preset> presets = _c.Presets;
            if (presets.Count == 0)
            {
                TextBlock empty = Ui.Label(Loc.T("presets.empty"), 12, Palette.B(_p.TextMuted), FontWeights.Normal);
                empty.Margin = new Thickness(4, 8, 0, 0);
                _presetList.Children.Add(empty);
                return;
            }
            for (int n = 0; n < presets.Count; n++)
            {
                // The loop index is copied into a local so each row's buttons keep their own index
                // instead of sharing the final value of `n`.
                int index = n;
                Preset preset = presets[n];
                Border row = new Border();
                row.CornerRadius = new CornerRadius(14);
                row.Background = Palette.B(_p.CardBg);
                row.BorderBrush = Palette.B(_p.CardBorder);
                row.BorderThickness = new Thickness(1);
                row.Padding = new Thickness(16, 12, 12, 12);
                row.Margin = new Thickness(0, 0, 0, 8);

                Grid grid = new Grid();
                ColumnDefinition a = new ColumnDefinition();
                a.Width = new GridLength(1, GridUnitType.Star);
                ColumnDefinition b = new ColumnDefinition();
                b.Width = GridLength.Auto;
                grid.ColumnDefinitions.Add(a);
                grid.ColumnDefinitions.Add(b);

                StackPanel info = new StackPanel();
                info.Children.Add(Ui.Label(preset.Name, 13, Palette.B(_p.TextPrimary), FontWeights.SemiBold));
                // The device count is the number of entries stored in the preset, for example "3
                // device(s)" for a preset with three entries.
                int deviceCount = preset.Entries.Count;
                info.Children.Add(Ui.Label(string.Format("{0} device(s)", deviceCount), 10.5,
                    Palette.B(_p.TextMuted), FontWeights.Normal));
                grid.Children.Add(info);

                StackPanel buttons = new StackPanel();
                buttons.Orientation = Orientation.Horizontal;
                // Applying a preset is followed by `SyncFromEngine`, so the dials, mute buttons,
                // pickers and monitor state show what the preset set.
                buttons.Children.Add(Ui.Button(Loc.T("common.apply"), _p, true, delegate
                {
                    _c.ApplyPreset(index);
                    SyncFromEngine();
                }, 32));
                // After a delete the list must be rebuilt, because the indices captured by the
                // remaining rows shift down by one.
                Border remove = Ui.Button(Loc.T("common.delete"), _p, false, delegate
                {
                    _c.DeletePreset(index);
                    RefreshPresetList();
                }, 32);
                remove.Margin = new Thickness(6, 0, 0, 0);
                buttons.Children.Add(remove);
                Grid.SetColumn(buttons, 1);
                grid.Children.Add(buttons);

                row.Child = grid;
                _presetList.Children.Add(row);
            }
        }

        /// <summary>
        /// Builds view 4 as four cards: appearance (theme and language), behavior (start-up and
        /// tray switches), hotkeys (three text boxes) and about (version, engine, a log-folder
        /// button and a quit button).
        /// </summary>
        private Grid BuildSettings()
        {
            Grid grid = new Grid();
            grid.Margin = new Thickness(26, 2, 26, 18);
            ScrollViewer scroll = new ScrollViewer();
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

            StackPanel content = new StackPanel();
            TextBlock title = Ui.Label(Loc.T("settings.title"), 24, Palette.B(_p.TextPrimary), FontWeights.Bold);
            title.FontFamily = Ui.DisplayFont;
            content.Children.Add(title);

            StackPanel appearance;
            Border appearanceCard = Ui.Card(_p, out appearance, 20);
            appearanceCard.Margin = new Thickness(0, 14, 0, 12);
            appearance.Children.Add(CardTitle(Loc.T("settings.appearance")));
            // Theme segment 1 stores "light" and segment 0 stores "dark", matching the test in the
            // constructor and in `Reload`. `ApplyAppearance` is then left to the controller.
            appearance.Children.Add(LabeledControl(Loc.T("settings.theme"),
                Segmented(new[] { Loc.T("settings.theme.dark"), Loc.T("settings.theme.light") },
                _c.Prefs.Theme == "light" ? 1 : 0,
                delegate(int index) { _c.Prefs.Theme = index == 1 ? "light" : "dark"; _c.ApplyAppearance(); })));
            // Language segment 0 stores "ko" and segment 1 stores "en". The starting segment comes
            // from `Loc.IsKorean`, not from the stored pref.
            appearance.Children.Add(LabeledControl(Loc.T("settings.language"),
                Segmented(new[] { "한국어", "English" }, Loc.IsKorean ? 0 : 1,
                delegate(int index) { _c.Prefs.Lang = index == 0 ? "ko" : "en"; _c.ApplyAppearance(); })));
            content.Children.Add(appearanceCard);

            StackPanel behavior;
            Border behaviorCard = Ui.Card(_p, out behavior, 20);
            behaviorCard.Margin = new Thickness(0, 0, 0, 12);
            behavior.Children.Add(CardTitle(Loc.T("settings.behavior")));
            // Autostart goes through a controller method. The other two switches write their pref
            // and call `Save` themselves.
            behavior.Children.Add(ToggleRow(Loc.T("settings.autostart"), _c.Prefs.Autostart,
                delegate(bool value) { _c.SetAutostart(value); }, null));
            behavior.Children.Add(ToggleRow(Loc.T("settings.minimized"), _c.Prefs.StartMinimized,
                delegate(bool value) { _c.Prefs.StartMinimized = value; _c.Prefs.Save(); }, null));
            behavior.Children.Add(ToggleRow(Loc.T("settings.tray"), _c.Prefs.CloseToTray,
                delegate(bool value) { _c.Prefs.CloseToTray = value; _c.Prefs.Save(); }, null));
            content.Children.Add(behaviorCard);

            StackPanel hotkeys;
            Border hotkeyCard = Ui.Card(_p, out hotkeys, 20);
            hotkeyCard.Margin = new Thickness(0, 0, 0, 12);
            hotkeys.Children.Add(CardTitle(Loc.T("settings.hotkeys")));
            // The `tag` names the pref each row writes: 0 the monitor, 1 volume up, 2 volume down.
            hotkeys.Children.Add(HotkeyRow(Loc.T("settings.hotkey.monitor"), _c.Prefs.HotkeyMonitor, 0));
            hotkeys.Children.Add(HotkeyRow(Loc.T("settings.hotkey.volup"), _c.Prefs.HotkeyVolUp, 1));
            hotkeys.Children.Add(HotkeyRow(Loc.T("settings.hotkey.voldown"), _c.Prefs.HotkeyVolDown, 2));
            TextBlock note = Ui.Label(Loc.T("settings.hotkeyHint"), 10, Palette.B(_p.TextMuted), FontWeights.Normal);
            note.Margin = new Thickness(2, 8, 0, 0);
            hotkeys.Children.Add(note);
            content.Children.Add(hotkeyCard);

            StackPanel about;
            Border aboutCard = Ui.Card(_p, out about, 20);
            aboutCard.Margin = new Thickness(0, 0, 0, 12);
            about.Children.Add(CardTitle(Loc.T("settings.about")));
            about.Children.Add(InfoRow(Loc.T("settings.version"), "1.0.0"));
            about.Children.Add(InfoRow(Loc.T("settings.engine"), Loc.T("settings.engine.wasapi")));
            // Opens the folder at `Controller.AppFolder` through `Native.OpenFolder`.
            Border logButton = Ui.Button(Loc.T("settings.log"), _p, false, delegate { Native.OpenFolder(Controller.AppFolder); }, 34);
            logButton.HorizontalAlignment = HorizontalAlignment.Left;
            logButton.Margin = new Thickness(0, 10, 0, 0);
            about.Children.Add(logButton);
            StackPanel quitRow = new StackPanel();
            quitRow.Orientation = Orientation.Horizontal;
            quitRow.Margin = new Thickness(0, 14, 0, 0);
            Border quitButton = Ui.Button(Loc.T("settings.quit"), _p, true, delegate { if (QuitRequested != null) { QuitRequested(); } }, 34);
            quitButton.ToolTip = Loc.T("settings.quitHint");
            quitRow.Children.Add(quitButton);
            TextBlock quitNote = Ui.Label(Loc.T("settings.quitHint"), 10, Palette.B(_p.TextMuted), FontWeights.Normal);
            quitNote.VerticalAlignment = VerticalAlignment.Center;
            quitNote.Margin = new Thickness(10, 0, 0, 0);
            quitRow.Children.Add(quitNote);
            about.Children.Add(quitRow);
            content.Children.Add(aboutCard);

            scroll.Content = content;
            grid.Children.Add(scroll);
            return grid;
        }

        private TextBlock CardTitle(string text)
        {
            TextBlock title = Ui.Label(text, 12.5, Palette.B(_p.TextSecondary), FontWeights.Bold);
            title.Margin = new Thickness(0, 0, 0, 12);
            return title;
        }

        /// <summary>
        /// Two-column row: a label on the left taking the free width, and the given control on the
        /// right at its natural width.
        /// </summary>
        private UIElement LabeledControl(string label, UIElement control)
        {
            Grid row = new Grid();
            row.Margin = new Thickness(0, 4, 0, 4);
            ColumnDefinition a = new ColumnDefinition();
            a.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition b = new ColumnDefinition();
            b.Width = GridLength.Auto;
            row.ColumnDefinitions.Add(a);
            row.ColumnDefinitions.Add(b);
            TextBlock text = Ui.Label(label, 12, Palette.B(_p.TextPrimary), FontWeights.Normal);
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            return row;
        }

        /// <summary>
        /// Builds a row of pill buttons in a track-colored frame. Clicking one marks it active and
        /// calls `onSelect` with its index. Only the visuals are updated here; the caller's
        /// callback does the real change.
        /// </summary>
        private UIElement Segmented(string[] labels, int selected, Action<int> onSelect)
        {
            Border frame = new Border();
            frame.CornerRadius = new CornerRadius(12);
            frame.Background = Palette.B(_p.Track);
            frame.Padding = new Thickness(4);
            StackPanel row = new StackPanel();
            row.Orientation = Orientation.Horizontal;
            Border[] items = new Border[labels.Length];
            TextBlock[] texts = new TextBlock[labels.Length];
            for (int n = 0; n < labels.Length; n++)
            {
                int index = n;
                Border item = new Border();
                item.CornerRadius = new CornerRadius(9);
                item.Padding = new Thickness(14, 6, 14, 6);
                item.Cursor = Cursors.Hand;
                // Each item gets a 4-pixel gap on its right except the last, so the frame's
                // padding is the same on both ends.
                item.Margin = new Thickness(0, 0, n == labels.Length - 1 ? 0 : 4, 0);
                TextBlock text = Ui.Label(labels[n], 11.5, Palette.B(_p.TextSecondary), FontWeights.SemiBold);
                item.Child = text;
                items[n] = item;
                texts[n] = text;
                // The visual selection is applied before `onSelect` runs, so the clicked segment
                // is already marked if the callback triggers a rebuild or fails.
                item.MouseLeftButtonUp += delegate { ApplySegment(items, texts, index); onSelect(index); };
                row.Children.Add(item);
            }
            // Marks the starting selection. An index outside the range leaves every segment
            // unmarked.
            ApplySegment(items, texts, selected);
            frame.Child = row;
            return frame;
        }

        /// <summary>
        /// Gives the selected item the accent gradient with white text, and every other item a
        /// transparent background with secondary text.
        /// </summary>
        private void ApplySegment(Border[] items, TextBlock[] texts, int selected)
        {
            for (int n = 0; n < items.Length; n++)
            {
                bool active = n == selected;
                items[n].Background = active ? (Brush)Ui.AccentGradient(_p) : Brushes.Transparent;
                texts[n].Foreground = active ? Brushes.White : Palette.B(_p.TextSecondary);
            }
        }

        /// <summary>
        /// Label column plus a switch. An optional `hint` adds a smaller muted line under the
        /// label, and every toggle passes the switch's new state to `onChange`.
        /// </summary>
        private UIElement ToggleRow(string label, bool value, Action<bool> onChange, string hint)
        {
            Grid row = new Grid();
            row.Margin = new Thickness(0, 5, 0, 5);
            ColumnDefinition a = new ColumnDefinition();
            a.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition b = new ColumnDefinition();
            b.Width = GridLength.Auto;
            row.ColumnDefinitions.Add(a);
            row.ColumnDefinitions.Add(b);
            StackPanel text = new StackPanel();
            TextBlock main = Ui.Label(label, 12, Palette.B(_p.TextPrimary), FontWeights.Normal);
            text.Children.Add(main);
            if (hint != null)
            {
                text.Children.Add(Ui.Label(hint, 10, Palette.B(_p.TextMuted), FontWeights.Normal));
            }
            row.Children.Add(text);
            ToggleSwitch toggle = new ToggleSwitch();
            toggle.Width = 46;
            toggle.Height = 26;
            toggle.Palette = _p;
            // The start-up state is set before `Toggled` is attached, so building the row never
            // calls `onChange`.
            toggle.SetState(value, false);
            toggle.VerticalAlignment = VerticalAlignment.Center;
            toggle.Toggled += delegate { onChange(toggle.IsOn); };
            Grid.SetColumn(toggle, 1);
            row.Children.Add(toggle);
            return row;
        }

        /// <summary>
        /// Builds an editable hotkey row whose text box saves its trimmed text to prefs when it
        /// loses focus. The box's `Tag` records which pref it belongs to: 0 for the monitor hotkey,
        /// 1 for volume up and 2 for volume down.
        /// </summary>
        private UIElement HotkeyRow(string label, string current, int tag)
        {
            Grid row = new Grid();
            row.Margin = new Thickness(0, 5, 0, 5);
            ColumnDefinition a = new ColumnDefinition();
            a.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition b = new ColumnDefinition();
            b.Width = GridLength.Auto;
            row.ColumnDefinitions.Add(a);
            row.ColumnDefinitions.Add(b);
            TextBlock name = Ui.Label(label, 12, Palette.B(_p.TextPrimary), FontWeights.Normal);
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);
            TextBox box = Input(current, 150);
            // Saving happens on focus loss, not on each keystroke, and always calls
            // `Prefs.Save()`, even when the text did not change.
            box.LostFocus += delegate
            {
                string text = box.Text.Trim();
                if (tag != 0)
                {
                    // A null tag is treated as 0, and 0 or 2 both write volume-down. Only tag 1
                    // writes volume-up.
                    if ((int)(box.Tag ?? 0) == 1) { _c.Prefs.HotkeyVolUp = text; }
                    else { _c.Prefs.HotkeyVolDown = text; }
                }
                else
                {
                    _c.Prefs.HotkeyMonitor = text;
                }
                _c.Prefs.Save();
            };
            // The tag is assigned after the handler is attached, which works because the handler
            // only reads it when focus is lost.
            box.Tag = tag;
            Grid.SetColumn(box, 1);
            row.Children.Add(box);
            return row;
        }

        private UIElement InfoRow(string label, string value)
        {
            Grid row = new Grid();
            row.Margin = new Thickness(0, 3, 0, 3);
            ColumnDefinition a = new ColumnDefinition();
            a.Width = new GridLength(1, GridUnitType.Star);
            ColumnDefinition b = new ColumnDefinition();
            b.Width = GridLength.Auto;
            row.ColumnDefinitions.Add(a);
            row.ColumnDefinitions.Add(b);
            row.Children.Add(Ui.Label(label, 11.5, Palette.B(_p.TextMuted), FontWeights.Normal));
            TextBlock v = Ui.Label(value, 11.5, Palette.B(_p.TextSecondary), FontWeights.SemiBold);
            Grid.SetColumn(v, 1);
            row.Children.Add(v);
            return row;
        }

        /// <summary>
        /// Makes a themed text box of the given width. Setting `FocusVisualStyle` to null hides the
        /// default dashed focus rectangle.
        /// </summary>
        private TextBox Input(string text, double width)
        {
            return new TextBox()
            {
                Text = text,
                Width = width,
                Background = Palette.B(_p.ElevatedBg),
                Foreground = Palette.B(_p.TextPrimary),
                BorderBrush = Palette.B(_p.CardBorder),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 7, 10, 7),
                FontSize = 12.5,
                FontFamily = Ui.BodyFont,
                CaretBrush = Palette.B(_p.Accent),
                SelectionBrush = Ui.Alpha(_p.Accent, 90),
                FocusVisualStyle = null,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Device id the monitor output picker should select: the saved `Prefs.MonitorOutputId`
        /// when it is non-empty, otherwise the current render device id.
        /// </summary>
        private string MonitorSelectionId
        {
            get
            {
                string saved = _c.Prefs.MonitorOutputId;
                if (!string.IsNullOrEmpty(saved))
                {
                    return saved;
                }
                return _c.RenderId;
            }
        }

        /// <summary>
        /// Shows the view at `index` and hides the other four, then restyles the nav items so only
        /// the matching one has the active background, a bolder icon stroke and the accent bar. An
        /// index outside 0 to 4 hides every view and leaves no nav item active.
        /// </summary>
        public void ShowView(int index)
        {
            _view = index;
            // The null checks allow this to be called before all views exist.
            if (_dashboard != null) { _dashboard.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed; }
            if (_monitorView != null) { _monitorView.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed; }
            if (_mixerView != null) { _mixerView.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed; }
            if (_presetsView != null) { _presetsView.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed; }
            if (_settingsView != null) { _settingsView.Visibility = index == 4 ? Visibility.Visible : Visibility.Collapsed; }

            // The loop runs over however many nav items have been recorded, which relies on the
            // three nav lists being cleared and refilled together.
            for (int n = 0; n < _navItems.Count; n++)
            {
                bool active = n == index;
                _navItems[n].Background = active ? Palette.B(_p.NavActiveBg) : Brushes.Transparent;
                _navIcons[n].Stroke = Palette.B(active ? _p.TextPrimary : _p.TextSecondary);
                _navIcons[n].StrokeThickness = active ? 2.0 : 1.7;
                _navBars[n].Background = active ? Palette.B(_p.Accent) : Brushes.Transparent;
            }

            // Entering the mixer or presets view rebuilds its list, so sessions and presets
            // changed elsewhere are shown without pressing refresh.
            if (index == 2) { RefreshMixerList(); }
            if (index == 3) { RefreshPresetList(); }
        }

        /// <summary>이 화면이 보여 주는 값을 Controller 의 실제 엔진 상태와 맞춘다.</summary>
        public void SyncFromEngine()
        {
            // `_outDial` is used as the marker that the dashboard exists. The other dashboard
            // controls dereferenced below without checks are created together with it in `Build`.
            if (_outDial == null) { return; }

            _outDial.Value = _c.RenderVolume;
            _outDial.Muted = _c.RenderMuted;
            _inDial.Value = _c.CaptureVolume;
            _inDial.Muted = _c.CaptureMuted;

            UpdateMute(_outMute, _outMuteIcon, _outMuteText, _c.RenderMuted);
            UpdateMute(_inMute, _inMuteIcon, _inMuteText, _c.CaptureMuted);

            // The pickers are refilled with the controller's lists on every sync, so device
            // additions, removals and selection changes all show through this one call.
            if (_outPicker != null) { _outPicker.SetDevices(_c.RenderDevices, _c.RenderId); }
            if (_inPicker != null) { _inPicker.SetDevices(_c.CaptureDevices, _c.CaptureId); }
            if (_monitorOutPicker != null) { _monitorOutPicker.SetDevices(_c.RenderDevices, MonitorSelectionId); }

            // One read of `MonitorOn` is used for every monitor-related control below, so they
            // cannot disagree within one sync.
            bool monitor = _c.MonitorOn;
            // `SetState` is used instead of setting `IsOn`, with the second argument false. This
            // is the same call used when building the switches before their `Toggled` handlers are
            // attached.
            if (_dashMonitor != null) { _dashMonitor.SetState(monitor, false); }
            if (_monToggle != null) { _monToggle.SetState(monitor, false); }
            if (_gainKnob != null) { _gainKnob.Value = _c.GainDb; }

            if (_routeIn != null) { _routeInLabel.Text = _c.CaptureDeviceName; }
            if (_routeOut != null) { _routeOutLabel.Text = _c.MonitorOutputName; }
            if (_bufferValue != null) { _bufferValue.Text = _c.Prefs.BufferMs + " ms"; }

            // The power button is filled with the accent gradient and a strong glow (radius 70,
            // opacity 0.8) while monitoring, and has a plain background with a faint glow (34,
            // 0.2) while idle.
            if (_powerButton != null)
            {
                _powerButton.Background = monitor ? (Brush)Ui.AccentGradient(_p) : Palette.B(_p.ElevatedBg);
                _powerButton.BorderBrush = monitor ? Brushes.Transparent : Palette.B(_p.CardBorder);
                _powerButton.Effect = Ui.Glow(_p.Accent, monitor ? 70 : 34, monitor ? 0.8 : 0.2);
                _powerIcon.Stroke = monitor ? Brushes.White : Palette.B(_p.TextSecondary);
                _powerIcon.StrokeThickness = monitor ? 3.4 : 3.0;
            }
            if (_powerState != null)
            {
                _powerState.Text = monitor ? Loc.T("monitor.running") : Loc.T("monitor.idle");
                _powerState.Foreground = Palette.B(monitor ? _p.Accent2 : _p.TextMuted);
            }
            if (_monBadge != null && _monBadgeText != null)
            {
                _monBadge.Background = Ui.Alpha(monitor ? _p.Accent2 : _p.TextMuted, 30);
                _monBadgeText.Text = monitor ? Loc.T("common.on") : Loc.T("common.off");
                _monBadgeText.Foreground = Palette.B(monitor ? _p.Accent2 : _p.TextMuted);
            }
            if (_statusChip != null && _statusText != null)
            {
                // The status counts as connected only when both device ids are non-empty. Both ids
                // must be non-null strings, because `.Length` is read directly.
                bool ok = _c.RenderId.Length > 0 && _c.CaptureId.Length > 0;
                _statusChip.Background = Ui.Alpha(ok ? _p.MeterLow : _p.Warn, 26);
                _statusChip.BorderBrush = Ui.Alpha(ok ? _p.MeterLow : _p.Warn, 80);
                _statusText.Text = ok ? Loc.T("common.connected") : Loc.T("status.nodevice");
                _statusText.Foreground = Palette.B(ok ? _p.MeterLow : _p.Warn);
            }
        }

        /// <summary>
        /// Restyles one channel's mute button. The danger colors, the crossed icon and the "unmute"
        /// text are used while muted; the normal colors, the icon and the "mute" text are used
        /// otherwise. A null button means that card was never built, and then nothing is changed.
        /// </summary>
        private void UpdateMute(Border button, Path icon, TextBlock text, bool muted)
        {
            if (button == null) { return; }
            button.Background = muted ? Ui.Alpha(_p.Danger, 60) : Palette.B(_p.ElevatedBg);
            button.BorderBrush = muted ? Ui.Alpha(_p.Danger, 140) : Palette.B(_p.CardBorder);
            icon.Stroke = Palette.B(muted ? _p.Danger : _p.TextSecondary);
            icon.Data = Icons.Geometry(muted
                ? Icons.SpeakerMute
                : Icons.Speaker);
            text.Text = muted ? Loc.T("common.unmute") : Loc.T("common.mute");
            text.Foreground = Palette.B(muted ? _p.Danger : _p.TextSecondary);
        }

        /// <summary>장치 목록을 다시 읽고 장치 피커와 경로 표시를 다시 그린다.</summary>
        public void OnDevicesChanged()
        {
            // The device lists are read again first, so the sync and the boost area both use the
            // new device set and the current capture device.
            _c.RefreshDevices();
            SyncFromEngine();
            // The boost area is redrawn because boost support, the maximum and the current level
            // come from `CaptureBoost`, which may differ for a different capture device.
            RefreshBoostArea();
        }

        public void OnMonitorStopped(string reason)
        {
            // The reason is only logged. `SyncFromEngine` then makes the switches and the power
            // button show the stopped state from the controller.
            Log.Warn("monitor stopped: " + reason);
            SyncFromEngine();
        }

        /// <summary>미터와 파형을 갱신한다.</summary>
        public void Tick()
        {
            // `_outMeter` is the marker that the dashboard has been built. Before that, a tick
            // does nothing.
            if (_outMeter == null) { return; }

            // The dashboard meters are updated on every tick, so their peak-hold values keep
            // decaying even while another view is shown.
            SetMeter(_outMeter, _c.RenderPeak, ref _holdOut);
            SetMeter(_inMeter, _c.CapturePeak, ref _holdIn);

            // The monitor meters, waveform and latency box are only updated while the monitor view
            // is visible. While it is hidden, their hold values stay as they were.
            if (_monitorView != null && _monitorView.Visibility == Visibility.Visible)
            {
                SetMeter(_monIn, _c.MonitorInPeak, ref _holdMonIn);
                SetMeter(_monOut, _c.MonitorOutPeak, ref _holdMonOut);

                // While monitoring is off the waveform is fed zeros, so it scrolls flat instead of
                // freezing.
                if (_wave != null) { _wave.Push(_c.MonitorOn ? _c.MonitorInPeak : 0f); }

                if (_latencyValue != null)
                {
                    double latency = _c.LatencyMs;
                    // A latency of 0 or less shows "--", meaning no measured value. Otherwise it
                    // is rounded to whole milliseconds, so 17.6 shows "18 ms".
                    _latencyValue.Text = latency > 0 ? latency.ToString("F0") + " ms" : "--";
                }
            }

            if (_latencyText != null)
            {
                // The header chip shows the live latency only while monitoring is on and the
                // latency is positive. Otherwise it falls back to the configured buffer size.
                double liveLatency = _c.MonitorOn ? _c.LatencyMs : 0;
                _latencyText.Text = liveLatency > 0 ? liveLatency.ToString("F0") + " ms" : _c.Prefs.BufferMs + " ms";
            }
        }

        /// <summary>
        /// Converts a linear peak into a 0 to 1 meter position on a 60 dB scale and updates the
        /// meter's peak-hold marker. The hold jumps up to any higher level at once and otherwise
        /// shrinks to 94% of itself per call.
        /// </summary>
        private static void SetMeter(LevelMeter meter, float peak, ref double hold)
        {
            if (meter == null) { return; }
            // Level = (20·log10(peak) + 60) / 60. A peak of 1.0 gives 1, 0.1 (−20 dB) gives about
            // 0.667, and 0.001 (−60 dB) gives 0. Peaks at or below 0.0005 are set to 0 directly,
            // which also avoids taking the logarithm of zero.
            double level = peak <= 0.0005f ? 0.0 : (20.0 * Math.Log10(peak) + 60.0) / 60.0;
            if (level < 0) { level = 0; }
            if (level > 1) { level = 1; }
            // The hold either takes the new level or decays. From a hold of 0.8 with silence, it
            // becomes 0.752 after one call and about 0.43 after ten.
            if (level > hold) { hold = level; }
            else { hold = hold * 0.94; }
            meter.Value = level;
            meter.Peak = hold;
        }

        /// <summary>하드웨어 없이 그럴듯한 수치를 넣는다.</summary>
        public void PrepareSnapshot()
        {
            // Turns monitoring on, sets the dial values and resyncs, then writes fixed levels into
            // all meters, a generated waveform and a fixed latency text, so the window looks
            // active without real audio. These values last until the next `Tick` overwrites them.
            _c.SetMonitor(true);
            if (_outDial != null) { _outDial.Value = 0.78; }
            if (_inDial != null) { _inDial.Value = 1.0; }
            SyncFromEngine();
            // The meters are set after `SyncFromEngine` because they are written directly, not
            // derived from the controller.
            if (_outMeter != null) { _outMeter.Value = 0.62; _outMeter.Peak = 0.7; }
            if (_inMeter != null) { _inMeter.Value = 0.74; _inMeter.Peak = 0.82; }
            if (_monIn != null) { _monIn.Value = 0.58; _monIn.Peak = 0.66; }
            if (_monOut != null) { _monOut.Value = 0.64; _monOut.Peak = 0.72; }
            if (_wave != null)
            {
                // A fixed seed of 7 makes the random sequence, and so the snapshot waveform, the
                // same on every run.
                Random rnd = new Random(7);
                float[] samples = new float[240];
                for (int n = 0; n < samples.Length; n++)
                {
                    // The envelope 0.35 + 0.55·|sin(n·0.055)| stays between 0.35 and 0.9. It is
                    // multiplied by a random factor between 0.35 and 1.1, so each sample lies
                    // between about 0.12 and 0.99; at n = 0 it lies between 0.1225 and 0.385.
                    double shape = 0.35 + 0.55 * Math.Abs(Math.Sin(n * 0.055));
                    samples[n] = (float)(shape * (0.35 + rnd.NextDouble() * 0.75));
                }
                for (int n = 0; n < samples.Length; n++)
                {
                    _wave.Push(samples[n]);
                }
            }
            // The latency box gets a fixed text, because `LatencyMs` has no real measurement to
            // report here.
            if (_latencyValue != null) { _latencyValue.Text = "18 ms"; }
        }
    }
}

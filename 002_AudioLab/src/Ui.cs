/*
 * Shared building blocks for the code-built WPF interface. PaletteElement is the base of every
 * control that draws itself in OnRender: it carries the palette that Shell assigns and the small
 * geometry helpers the dials use. Ui is a static factory for brushes, effects, fonts, text and the
 * recurring bordered pieces (cards, chips, dividers, buttons, icon buttons), each coloured from the
 * palette passed in. Every brush and pen made here is frozen, so none of them can change after it
 * is handed out.
 */
namespace AudioLab
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Effects;

    public abstract class PaletteElement : FrameworkElement
    {
        /// <summary>
        /// Used by P until Shell assigns a palette, so an element drawn before that (or one built
        /// on its own) still has colours. Built once because Palette.Dark parses every colour.
        /// </summary>
        private static readonly Palette Fallback = Palette.Dark();

        private Palette _palette;

        /// <summary>
        /// Shell builds every brush from this palette when it builds the tree; assigning it
        /// redraws at once, so a control never shows colours from an older palette.
        /// </summary>
        public Palette Palette
        {
            get { return _palette; }
            set
            {
                _palette = value;
                InvalidateVisual();
            }
        }

        protected Palette P
        {
            get { return _palette ?? Fallback; }
        }

        /// <summary>
        /// Screen angles: 0° points right and angles grow clockwise because screen Y grows
        /// downward, so 135 is lower left, 270 is straight up and 405 is lower right.
        /// </summary>
        protected static Point PointOn(Point center, double radius, double degrees)
        {
            double rad = degrees * Math.PI / 180.0;
            return new Point(center.X + radius * Math.Cos(rad), center.Y + radius * Math.Sin(rad));
        }

        protected static Pen RoundPen(Brush brush, double thickness)
        {
            Pen pen = new Pen(brush, thickness);
            pen.StartLineCap = PenLineCap.Round;
            pen.EndLineCap = PenLineCap.Round;
            pen.Freeze();
            return pen;
        }
    }

    public static class Ui
    {
        /// <summary>
        /// Segoe UI covers Latin text; WPF falls back along the list per character, so Hangul is
        /// drawn in Malgun Gothic rather than a random system font.
        /// </summary>
        public static readonly FontFamily DisplayFont = new FontFamily("Segoe UI Variable Display, Segoe UI, Malgun Gothic");
        public static readonly FontFamily BodyFont = new FontFamily("Segoe UI, Malgun Gothic");

        public static SolidColorBrush Alpha(Color color, byte alpha)
        {
            return Palette.B(Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        public static LinearGradientBrush AccentGradient(Palette p)
        {
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0, 0);
            brush.EndPoint = new Point(1, 0);
            brush.GradientStops.Add(new GradientStop(p.Accent, 0));
            brush.GradientStops.Add(new GradientStop(p.Accent2, 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>A shadow with no depth spreads evenly on all sides, so it reads as a glow.</summary>
        public static DropShadowEffect Glow(Color color, double radius, double opacity)
        {
            DropShadowEffect effect = new DropShadowEffect();
            effect.Color = color;
            effect.BlurRadius = radius;
            effect.ShadowDepth = 0;
            effect.Opacity = opacity;
            effect.Freeze();
            return effect;
        }

        public static TextBlock Label(string text, double size, Brush brush, FontWeight weight)
        {
            TextBlock t = new TextBlock();
            t.Text = text;
            t.FontFamily = BodyFont;
            t.FontSize = size;
            t.FontWeight = weight;
            t.Foreground = brush;
            return t;
        }

        /// <summary>
        /// Callers receive the inner panel through <paramref name="body"/> and fill it after
        /// placing the returned border.
        /// </summary>
        public static Border Card(Palette p, out StackPanel body, double padding)
        {
            body = new StackPanel();
            Border card = new Border();
            card.CornerRadius = new CornerRadius(18);
            card.Background = Palette.B(p.CardBg);
            card.BorderBrush = Palette.B(p.CardBorder);
            card.BorderThickness = new Thickness(1);
            card.Padding = new Thickness(padding);
            card.Child = body;
            return card;
        }

        /// <summary>
        /// Soft chips are a light tint with accent text, for labels and for options not in use;
        /// a solid chip is filled with the accent and marks the option in use.
        /// </summary>
        public static Border Chip(string text, Palette p, Color accent, bool soft)
        {
            Border chip = new Border();
            chip.CornerRadius = new CornerRadius(999);
            chip.Padding = new Thickness(10, 3, 10, 4);
            chip.BorderThickness = new Thickness(1);
            if (soft)
            {
                chip.Background = Alpha(accent, 30);
                chip.BorderBrush = Alpha(accent, 90);
            }
            else
            {
                chip.Background = Palette.B(accent);
                chip.BorderBrush = Palette.B(accent);
            }
            TextBlock label = Label(text, 10.5, soft ? Palette.B(accent) : Brushes.White, FontWeights.SemiBold);
            label.VerticalAlignment = VerticalAlignment.Center;
            chip.Child = label;
            return chip;
        }

        /// <summary><paramref name="margin"/> is the space above and below the line.</summary>
        public static Border Divider(Palette p, double margin)
        {
            Border line = new Border();
            line.Height = 1;
            line.Background = Palette.B(p.CardBorder);
            line.Margin = new Thickness(0, margin, 0, margin);
            line.SnapsToDevicePixels = true;
            return line;
        }

        /// <summary>
        /// The hand cursor also tells Shell.IsInteractiveSource not to start a window drag from
        /// the button. The click is taken on button release and marked handled so it does not
        /// reach rows or cards behind it.
        /// </summary>
        public static Border Button(string text, Palette p, bool primary, Action onClick, double height)
        {
            Border button = new Border();
            button.Height = height;
            button.CornerRadius = new CornerRadius(10);
            button.Padding = new Thickness(16, 0, 16, 0);
            button.Cursor = Cursors.Hand;
            if (primary)
            {
                button.Background = AccentGradient(p);
            }
            else
            {
                button.Background = Palette.B(p.ElevatedBg);
                button.BorderBrush = Palette.B(p.CardBorder);
                button.BorderThickness = new Thickness(1);
            }
            TextBlock label = Label(text, 12, primary ? Brushes.White : Palette.B(p.TextPrimary), FontWeights.SemiBold);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            button.Child = label;
            button.MouseLeftButtonUp += (s, e) =>
            {
                if (onClick != null) onClick();
                e.Handled = true;
            };
            return button;
        }

        /// <summary>
        /// The transparent (not null) background makes the whole square clickable, not just the
        /// icon strokes. Callers may add their own hover colour; handlers added later run after
        /// this one, so theirs wins on enter, and leaving always clears to transparent.
        /// </summary>
        public static Border IconButton(string pathData, Palette p, Action onClick, double size)
        {
            Border button = new Border();
            button.Width = size;
            button.Height = size;
            button.CornerRadius = new CornerRadius(8);
            button.Background = Brushes.Transparent;
            button.Cursor = Cursors.Hand;
            System.Windows.Shapes.Path icon = Icons.Create(pathData, Palette.B(p.TextSecondary), Math.Round(size * 0.44), 1.6);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            button.Child = icon;
            button.MouseEnter += delegate { button.Background = Palette.B(p.ElevatedBg); };
            button.MouseLeave += delegate { button.Background = Brushes.Transparent; };
            button.MouseLeftButtonUp += (s, e) =>
            {
                if (onClick != null) onClick();
                e.Handled = true;
            };
            return button;
        }

        /// <summary>
        /// The visual's pixels per dip keeps text drawn in OnRender sharp on high-DPI screens and
        /// in snapshots rendered at a scale.
        /// </summary>
        public static FormattedText Formatted(string text, double size, Brush brush, FontWeight weight, Visual visual)
        {
            double pixelsPerDip = VisualTreeHelper.GetDpi(visual).PixelsPerDip;
            Typeface face = new Typeface(BodyFont, FontStyles.Normal, weight, FontStretches.Normal);
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, brush, pixelsPerDip);
        }
    }
}

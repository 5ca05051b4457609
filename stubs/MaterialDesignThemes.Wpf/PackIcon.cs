// Stand-in for the icon control of MaterialDesignThemes.Wpf, which no registry serves here: the
// PackIcon that ManualWindow uses, with the kinds it names, drawn as a plain text glyph.
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind { WindowMinimize, WindowMaximize, WindowRestore, Close }

    public class PackIcon : Control
    {
        private static readonly Dictionary<PackIconKind, string> s_glyphs = new Dictionary<PackIconKind, string>
        {
            { PackIconKind.WindowMinimize, "\u2013" },
            { PackIconKind.WindowMaximize, "\u2610" },
            { PackIconKind.WindowRestore, "\u2750" },
            { PackIconKind.Close, "\u2715" },
        };

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        public PackIcon()
        {
            Width = Height = 16;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var glyph = new FormattedText(s_glyphs[Kind], CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Symbol"), Height, Foreground ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(glyph, new Point((ActualWidth - glyph.Width) / 2, (ActualHeight - glyph.Height) / 2));
        }
    }
}

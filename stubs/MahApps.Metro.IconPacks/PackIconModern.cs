// Stand-in for MahApps.Metro.IconPacks (not served here): only the members that FiscalPrinter's
// ModernIcon uses. PackIconModern draws the path geometry of its Kind, rotated by RotationAngle.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MahApps.Metro.IconPacks
{
    public enum PackIconModernKind
    {
        /// <summary>
        /// Only None exists here, so nothing is ever drawn, unlike MahApps, which defines a kind
        /// for each Modern icon.
        /// </summary>
        None
    }

    public class PackIconModern : Control
    {
        // Path data of each kind; None draws nothing.
        private static readonly Dictionary<PackIconModernKind, string> PathData = new Dictionary<PackIconModernKind, string>
        {
            [PackIconModernKind.None] = string.Empty
        };

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconModernKind), typeof(PackIconModern), new PropertyMetadata(PackIconModernKind.None, OnKindChanged));
        public static readonly DependencyProperty RotationAngleProperty = DependencyProperty.Register(nameof(RotationAngle), typeof(double), typeof(PackIconModern), new PropertyMetadata(0d, OnRotationAngleChanged));

        /// <summary>
        /// The fill is always black here, unlike MahApps icons, which paint with the control's
        /// Foreground.
        /// </summary>
        private readonly Path _path = new Path { Fill = Brushes.Black, Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(0.5, 0.5) };

        public PackIconModern()
        {
            AddVisualChild(_path);
        }

        public PackIconModernKind Kind { get => (PackIconModernKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

        public double RotationAngle { get => (double)GetValue(RotationAngleProperty); set => SetValue(RotationAngleProperty, value); }

        public string Data => PathData.TryGetValue(Kind, out var data) ? data : string.Empty;

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _path;

        protected override Size MeasureOverride(Size constraint)
        {
            _path.Measure(constraint);
            return _path.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _path.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        private static void OnKindChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var icon = (PackIconModern)sender;
            icon._path.Data = string.IsNullOrEmpty(icon.Data) ? null : Geometry.Parse(icon.Data);
        }

        private static void OnRotationAngleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((PackIconModern)sender)._path.RenderTransform = new RotateTransform((double)e.NewValue);
        }
    }
}

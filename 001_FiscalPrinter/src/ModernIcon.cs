/*
 * Draws a PackIconModern glyph scaled to any size, with an optional small badge near its lower
 * right. The badge is either a second glyph or a plain coloured dot. Each glyph is drawn by
 * filling a rectangle with a brush and using the glyph itself as the opacity mask, so the brush
 * gives the glyph its colour. Dependency properties forward new values to plain properties, which
 * write straight into the child elements. The overlay type and overlay kind setters each recompute
 * which badge is visible, so they can be set in either order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using MahApps.Metro.IconPacks;

namespace FiscalPrinter
{
    /// <summary>
    /// Selects which badge, if any, is drawn over the main glyph.
    /// </summary>
    public enum OverlayType
    {
        None,
        Image,
        Color
    }

    public class ModernIcon : Viewbox
    {
        /// <summary>
        /// Each callback casts the sender and the new value and assigns the matching plain
        /// property. Color and OverlayColor start as null in the property system while the fills
        /// start black; callbacks run only on change, so the black stays until a brush is assigned.
        /// </summary>
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconModernKind), typeof(ModernIcon), new PropertyMetadata(OnKindChanged));
        public static readonly DependencyProperty RotationAngleProperty = DependencyProperty.Register(nameof(RotationAngle), typeof(double), typeof(ModernIcon), new PropertyMetadata(OnRotationAngleChanged));
        public static readonly DependencyProperty OverlayTypeProperty = DependencyProperty.Register(nameof(OverlayType), typeof(OverlayType), typeof(ModernIcon), new PropertyMetadata(OnOverlayTypeChanged));
        public static readonly DependencyProperty OverlayKindProperty = DependencyProperty.Register(nameof(OverlayKind), typeof(PackIconModernKind), typeof(ModernIcon), new PropertyMetadata(OnOverlayKindChanged));
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(nameof(Color), typeof(Brush), typeof(ModernIcon), new PropertyMetadata(OnColorChanged));
        public static readonly DependencyProperty OverlayColorProperty = DependencyProperty.Register(nameof(OverlayColor), typeof(Brush), typeof(ModernIcon), new PropertyMetadata(OnOverlayColorChanged));

        readonly Rectangle _primaryIconContainer;
        readonly PackIconModern _primaryIcon;
        readonly Border _imageOverlay;
        readonly Rectangle _imageOverlayIconContainer;
        readonly PackIconModern _imageOverlayIcon;
        readonly Ellipse _colorOverlay;

        /// <summary>
        /// Mirrors the overlay type so the setters can decide visibility from it.
        /// </summary>
        OverlayType _overlayType;

        static void OnKindChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ModernIcon)sender).Kind = (PackIconModernKind)e.NewValue;
        }

        static void OnRotationAngleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ModernIcon)sender).RotationAngle = (double)e.NewValue;
        }

        static void OnOverlayTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ModernIcon)sender).OverlayType = (OverlayType)e.NewValue;
        }

        static void OnOverlayKindChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ModernIcon)sender).OverlayKind = (PackIconModernKind)e.NewValue;
        }

        static void OnColorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ModernIcon)sender).Color = (Brush)e.NewValue;
        }

        static void OnOverlayColorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ModernIcon)sender).OverlayColor = (Brush)e.NewValue;
        }

        public ModernIcon()
        {
            _primaryIcon = new PackIconModern { Kind = PackIconModernKind.None };
            // The 10 by 10 rectangle matches the canvas, so the primary glyph fills the whole area
            // before the Viewbox scales it.
            _primaryIconContainer = new Rectangle
            {
                Width = 10,
                Height = 10,
                Fill = Brushes.Black,
                OpacityMask = new VisualBrush
                {
                    Visual = _primaryIcon,
                    Stretch = Stretch.Uniform
                }
            };
            _imageOverlayIcon = new PackIconModern { Kind = PackIconModernKind.None };
            // No size is set, so it stretches inside the 6 by 6 border: 6 − 2×0.5 border − 2×0.5
            // padding leaves a 4 by 4 square.
            _imageOverlayIconContainer = new Rectangle
            {
                Fill = Brushes.Black,
                OpacityMask = new VisualBrush
                {
                    Visual = _imageOverlayIcon,
                    Stretch = Stretch.Uniform
                }
            };
            _imageOverlay = new Border
            {
                Width = 6,
                Height = 6,
                Background = Brushes.White,
                BorderBrush = Brushes.LightGray,
                Padding = new Thickness(0.5),
                BorderThickness = new Thickness(0.5),
                Visibility = Visibility.Collapsed,
                Child = _imageOverlayIconContainer
            };
            _colorOverlay = new Ellipse
            {
                Width = 5,
                Height = 5,
                Stroke = Brushes.GhostWhite,
                StrokeThickness = 0.5,
                Visibility = Visibility.Collapsed
            };
            // The Viewbox scales this fixed canvas uniformly, so all offsets below are in the
            // canvas's 10-unit space.
            base.Child = new Canvas
            {
                Width = 10,
                Height = 10,
                Children = { _primaryIconContainer, _imageOverlay, _colorOverlay }
            };
            // The image badge starts at (5,5) and the dot at (7,7), both toward the lower right
            // corner.
            Canvas.SetLeft(_imageOverlay, 5);
            Canvas.SetTop(_imageOverlay, 5);
            Canvas.SetLeft(_colorOverlay, 7);
            Canvas.SetTop(_colorOverlay, 7);
            _overlayType = OverlayType.None;
            // Opacity follows IsEnabled through the converter, so a disabled icon is drawn with
            // whatever opacity the converter returns for false.
            SetBinding(OpacityProperty, new Binding(nameof(IsEnabled)) {Source = this, Converter = new BooleanToOpacityConverter()});
        }

        /// <summary>
        /// The setter ignores assignments, keeping the composed canvas in place; the constructor
        /// installs it through base.Child.
        /// </summary>
        public override UIElement Child { get => base.Child; set { } }

        public PackIconModernKind Kind { get => _primaryIcon.Kind; set => _primaryIcon.Kind = value; }

        public double RotationAngle { get => _primaryIcon.RotationAngle; set => _primaryIcon.RotationAngle = value; }

        public PackIconModernKind OverlayKind
        {
            get => _imageOverlayIcon.Kind;
            set
            {
                _imageOverlayIcon.Kind = value;
                // Setting a kind while the type is None or Color keeps the badge hidden until
                // OverlayType becomes Image.
                if (value == PackIconModernKind.None || _overlayType != OverlayType.Image)
                {
                    _imageOverlay.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _imageOverlay.Visibility = Visibility.Visible;
                }
            }
        }

        public Brush Color { get => _primaryIconContainer.Fill; set => _primaryIconContainer.Fill = value; }

        /// <summary>
        /// One brush colours both the image badge's glyph and the dot, so switching overlay type
        /// keeps the same colour.
        /// </summary>
        public Brush OverlayColor { get => _imageOverlayIconContainer.Fill; set => _imageOverlayIconContainer.Fill = _colorOverlay.Fill = value; }

        public OverlayType OverlayType
        {
            get => _overlayType;
            set
            {
                _overlayType = value;
                switch (value)
                {
                    case OverlayType.None:
                        _imageOverlay.Visibility = Visibility.Collapsed;
                        _colorOverlay.Visibility = Visibility.Collapsed;
                        break;
                    case OverlayType.Image:
                        // Rechecks the kind because it may have been set while the type was not
                        // Image. For example, setting OverlayKind first and then OverlayType to
                        // Image makes the badge visible on this branch.
                        if (_imageOverlayIcon.Kind == PackIconModernKind.None)
                        {
                            _imageOverlay.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            _imageOverlay.Visibility = Visibility.Visible;
                        }
                        _colorOverlay.Visibility = Visibility.Collapsed;
                        break;
                    case OverlayType.Color:
                        _imageOverlay.Visibility = Visibility.Collapsed;
                        _colorOverlay.Visibility = Visibility.Visible;
                        break;
                }
            }
        }

        public string OverlayGeometryData
        {
            get
            {
                // Returns geometry only when the image badge would be visible; otherwise null,
                // including for the Color type.
                if (_overlayType == OverlayType.Image && OverlayKind != PackIconModernKind.None)
                {
                    return _imageOverlayIcon.Data;
                }
                return null;
            }
        }
    }
}

/*
 * Displays one WPF Shape, chosen by the nullable ShapeType property, inside a ContentControl. A
 * change to ShapeType runs InvalidateContent, which builds the shape for that type on first use,
 * stores it in a per-type field and hands it to the CurrentShape setter. That setter either puts
 * the shape inside one shared Viewbox or sets it as Content directly. Each shape binds its Stroke,
 * Fill and StrokeThickness to the nearest ShapeIconView ancestor, so those values reach it only
 * once it sits in this view's visual tree. For shapes built without size bindings, the thickness
 * goes through ViewBoxShapeToStrokeThicknessRatioConverter, which rescales it against the shape's
 * own coordinate size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using DorneBex.Mvvm;

namespace DorneBex.Wpf.Views;

public class ShapeIconView : ContentControl
{
    /// <summary>
    /// These caches are filled lazily by InvalidateContent. Each shape is built at most once per
    /// view and reused when ShapeType switches back to that type, so later changes to inputs read
    /// at build time, such as Scale for the dot, don't reach a shape that is already built.
    /// </summary>
    private Ellipse? _circleShape;
    private Shape? _currentShape;
    private Polygon? _diamondShape;
    private Ellipse? _dotShape;
    private Polygon? _plusShape;
    private Rectangle? _squareShape;
    private Shape? _starShape;
    private Polygon? _triangleShape;
    /// <summary>
    /// Created for the first Viewbox shape and reused for every later one; only its Child is
    /// swapped.
    /// </summary>
    private Viewbox? _viewbox;
    private Polygon? _xShape;
    private Path? _boreShape;
    private Path? _pentagon;
    private Path? _hexagon;
    private Path? _octagon;
    private Path? _rhombus;
    private Path? _star4;
    private Path? _diamond2;
    private Path? _squareCircle;
    private Path? _halfCircle;
    private Path? _bullseye;
    private Path? _radiobox;
    private Path? _valve;
    private Path? _focus;

    /// <summary>
    /// Only this property has a change callback. Stroke, Fill and StrokeThickness reach the shapes
    /// through bindings instead.
    /// </summary>
    public static readonly DependencyProperty ShapeTypeProperty = DependencyProperty.Register(
        nameof(ShapeType), typeof(SimpleShapeType?), typeof(ShapeIconView), new FrameworkPropertyMetadata(default(SimpleShapeType?), FrameworkPropertyMetadataOptions.AffectsRender, OnDependencyPropertyChanged));

    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(double), typeof(ShapeIconView), new FrameworkPropertyMetadata(default(double), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(ShapeIconView), new FrameworkPropertyMetadata(default(Brush), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(ShapeIconView), new FrameworkPropertyMetadata(default(Brush), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Read only by CreateDotShape, and only when the dot is first built; this property has no
    /// change callback.
    /// </summary>
    public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
        nameof(Scale), typeof(ScaleSize), typeof(ShapeIconView), new FrameworkPropertyMetadata(ScaleSize.Normal, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Centering keeps fixed-size shapes, such as the 10 by 10 dot, in the middle of a larger view.
    /// </summary>
    public ShapeIconView()
    {
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
    }

    public ScaleSize Scale
    {
        get => (ScaleSize)GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public Shape? CurrentShape
    {
        get => _currentShape;
        private set
        {
            // Assigning the shape that is already current does nothing, so reapplying the same
            // ShapeType leaves Content as it is.
            if (_currentShape != value)
            {
                _currentShape = value;

                // ShapeType already holds its new value when the change callback runs, so the
                // wrapping decision matches the shape being assigned.
                if (RequiresViewbox(ShapeType))
                {
                    _viewbox ??= new Viewbox();
                    _viewbox.Child = value;
                    Content = _viewbox;
                }
                else
                {
                    Content = value;
                }
            }
        }
    }

    public SimpleShapeType? ShapeType
    {
        get => (SimpleShapeType?)GetValue(ShapeTypeProperty);
        set => SetValue(ShapeTypeProperty, value);
    }

    /// <summary>
    /// Circle, Square and Dot return false because they take either the view's bound size or a
    /// fixed dot size. A null type also returns false. Every other type, including values not
    /// listed, returns true.
    /// </summary>
    private bool RequiresViewbox(SimpleShapeType? shapeType)
    {
        if (shapeType is not { } t)
        {
            return false;
        }

        switch (t)
        {
            case SimpleShapeType.Circle:
                return false;

            case SimpleShapeType.Square:
                return false;

            case SimpleShapeType.Dot:
                return false;

            case SimpleShapeType.Plus:
                return true;

            case SimpleShapeType.X:
                return true;

            case SimpleShapeType.Triangle:
                return true;

            case SimpleShapeType.Diamond:
                return true;

            case SimpleShapeType.Star:
                return true;

            case SimpleShapeType.Bore:
                return true;

            case SimpleShapeType.Pentagon:
                return true;

            case SimpleShapeType.Hexagon:
                return true;

            case SimpleShapeType.Octagon:
                return true;

            case SimpleShapeType.Rhombus:
                return true;

            case SimpleShapeType.Star4:
                return true;

            case SimpleShapeType.Diamond2:
                return true;

            case SimpleShapeType.SquareCircle:
                return true;

            case SimpleShapeType.HalfCircle:
                return true;

            case SimpleShapeType.Bullseye:
                return true;

            case SimpleShapeType.Radiobox:
                return true;

            case SimpleShapeType.Valve:
                return true;

            case SimpleShapeType.Focus:
                return true;

            default:
                return true;
        }
    }

    /// <summary>
    /// When the view gets a new visual parent while Content is still null, this tries again to
    /// build the shape; with a null ShapeType it still does nothing.
    /// </summary>
    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);

        if (Content is null)
        {
            InvalidateContent();
        }
    }

    /// <summary>
    /// The handler is registered only on ShapeTypeProperty, but it still checks the property before
    /// rebuilding.
    /// </summary>
    private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var shapeView = (ShapeIconView)d;
        if (e.Property.Equals(ShapeTypeProperty))
        {
            shapeView.OnShapeChanged();
        }
    }

    private void OnShapeChanged()
    {
        InvalidateContent();
    }

    /// <summary>
    /// Returns the cached shape for the current type, building it on first use. A null ShapeType
    /// leaves the current Content unchanged.
    /// </summary>
    private void InvalidateContent()
    {
        if (ShapeType is { } s)
        {
            switch (s)
            {
                case SimpleShapeType.Circle:
                    CurrentShape = _circleShape ??= CreateCircleShape();
                    break;

                case SimpleShapeType.Square:
                    CurrentShape = _squareShape ??= CreateSquareShape();
                    break;

                case SimpleShapeType.Dot:
                    CurrentShape = _dotShape ??= CreateDotShape();
                    break;

                case SimpleShapeType.Plus:
                    CurrentShape = _plusShape ??= CreatePlusShape();
                    break;

                case SimpleShapeType.X:
                    CurrentShape = _xShape ??= CreateXShape();
                    break;

                case SimpleShapeType.Triangle:
                    CurrentShape = _triangleShape ??= CreateTriangleShape();
                    break;

                case SimpleShapeType.Diamond:
                    CurrentShape = _diamondShape ??= CreateDiamondShape();
                    break;

                case SimpleShapeType.Star:
                    CurrentShape = _starShape ??= CreateStarShape();
                    break;

                case SimpleShapeType.Bore:
                    CurrentShape = _boreShape ??= CreateBoreShape();
                    break;

                case SimpleShapeType.Pentagon:
                    // Shapes from CreatePathShape use its default size of 24 units, which also
                    // serves as the converter's reference size.
                    CurrentShape = _pentagon ??= CreatePathShape(Geometry.Parse("M12,2.5L2,9.8L5.8,21.5H18.2L22,9.8L12,2.5Z"));
                    break;

                case SimpleShapeType.Hexagon:
                    CurrentShape = _hexagon ??= CreatePathShape(Geometry.Parse("M21,16.5C21,16.88 20.79,17.21 20.47,17.38L12.57,21.82C12.41,21.94 12.21,22 12,22C11.79,22 11.59,21.94 11.43,21.82L3.53,17.38C3.21,17.21 3,16.88 3,16.5V7.5C3,7.12 3.21,6.79 3.53,6.62L11.43,2.18C11.59,2.06 11.79,2 12,2C12.21,2 12.41,2.06 12.57,2.18L20.47,6.62C20.79,6.79 21,7.12 21,7.5V16.5Z"));
                    break;

                case SimpleShapeType.Octagon:
                    CurrentShape = _octagon ??= CreatePathShape(Geometry.Parse("M15.73,3H8.27L3,8.27V15.73L8.27,21H15.73L21,15.73V8.27"));
                    break;

                case SimpleShapeType.Rhombus:
                    CurrentShape = _rhombus ??= CreatePathShape(Geometry.Parse("M12 2C11.5 2 11 2.19 10.59 2.59L2.59 10.59C1.8 11.37 1.8 12.63 2.59 13.41L10.59 21.41C11.37 22.2 12.63 22.2 13.41 21.41L21.41 13.41C22.2 12.63 22.2 11.37 21.41 10.59L13.41 2.59C13 2.19 12.5 2 12 2Z"));
                    break;

                case SimpleShapeType.Star4:
                    CurrentShape = _star4 ??= CreatePathShape(Geometry.Parse("M12,1L9,9L1,12L9,15L12,23L15,15L23,12L15,9L12,1Z"));
                    break;

                case SimpleShapeType.Diamond2:
                    CurrentShape = _diamond2 ??= CreatePathShape(Geometry.Parse("M6,2L2,8L12,22L22,8L18,2H6Z"));
                    break;

                case SimpleShapeType.SquareCircle:
                    CurrentShape = _squareCircle ??= CreatePathShape(Geometry.Parse("M20 4V20H4V4H20M22 2H2V22H22V2M12 6C8.69 6 6 8.69 6 12S8.69 18 12 18 18 15.31 18 12 15.31 6 12 6Z"));
                    break;

                case SimpleShapeType.HalfCircle:
                    CurrentShape = _halfCircle ??= CreatePathShape(Geometry.Parse("M12 2A10 10 0 0 0 2 12A10 10 0 0 0 12 22A10 10 0 0 0 22 12A10 10 0 0 0 12 2M12 4A8 8 0 0 1 20 12A8 8 0 0 1 12 20V4Z"));
                    break;

                case SimpleShapeType.Bullseye:
                    CurrentShape = _bullseye ??= CreatePathShape(Geometry.Parse("M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M12,4A8,8 0 0,1 20,12A8,8 0 0,1 12,20A8,8 0 0,1 4,12A8,8 0 0,1 12,4M12,6A6,6 0 0,0 6,12A6,6 0 0,0 12,18A6,6 0 0,0 18,12A6,6 0 0,0 12,6M12,8A4,4 0 0,1 16,12A4,4 0 0,1 12,16A4,4 0 0,1 8,12A4,4 0 0,1 12,8M12,10A2,2 0 0,0 10,12A2,2 0 0,0 12,14A2,2 0 0,0 14,12A2,2 0 0,0 12,10Z"));
                    break;

                case SimpleShapeType.Radiobox:
                    CurrentShape = _radiobox ??= CreatePathShape(Geometry.Parse("M12,20A8,8 0 0,1 4,12A8,8 0 0,1 12,4A8,8 0 0,1 20,12A8,8 0 0,1 12,20M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M12,7A5,5 0 0,0 7,12A5,5 0 0,0 12,17A5,5 0 0,0 17,12A5,5 0 0,0 12,7Z"));
                    break;

                case SimpleShapeType.Valve:
                    CurrentShape = _valve ??= CreatePathShape(Geometry.Parse("M4 22H2V2H4M22 2H20V22H22M17.24 5.34L13.24 9.34A3 3 0 0 0 9.24 13.34L5.24 17.34L6.66 18.76L10.66 14.76A3 3 0 0 0 14.66 10.76L18.66 6.76Z"));
                    break;

                case SimpleShapeType.Focus:
                    CurrentShape = _focus ??= CreatePathShape(Geometry.Parse("M12 8C8.44 8 6.65 12.31 9.17 14.83C11.69 17.35 16 15.56 16 12C16 9.79 14.21 8 12 8M5 15H3V19C3 20.1 3.9 21 5 21H9V19H5M5 5H9V3H5C3.9 3 3 3.9 3 5V9H5M19 3H15V5H19V9H21V5C21 3.9 20.1 3 19 3M19 19H15V21H19C20.1 21 21 20.1 21 19V15H19"));
                    break;

                // A type not listed here only writes a trace message and keeps whatever Content
                // was shown before.
                default:
                    System.Diagnostics.Trace.WriteLine($"Unsupported shape type: {ShapeType}");
                    break;
            }
        }
    }

    /// <summary>
    /// Width and Height are fixed at size, and sizeRatio only scales the reference size passed to
    /// the thickness converter. Example: size 24 with ratio 1.0 gives 24, so a StrokeThickness of 2
    /// in a view 12 pixels across becomes 2 * 24 / 12 = 4 geometry units, which the Viewbox then
    /// scales down by half.
    /// </summary>
    private Path CreatePathShape(Geometry geometry, int size = 24, int margin = 0, double sizeRatio = 1.0)
    {
        var shape = new Path
        {
            Data = geometry,
            Width = size,
            Height = size,
            Margin = new Thickness(margin),
        };
        SetShapeBindings(shape, false, size * sizeRatio);
        return shape;
    }

    /// <summary>
    /// This geometry uses a much larger coordinate space than the 24-unit icons. The Path is
    /// therefore 192 units square, and a negative margin of 22 on each side shrinks the box the
    /// Viewbox measures to 148 units.
    /// </summary>
    private Path CreateBoreShape()
    {
        var bore = new Path
        {
            Data = Geometry.Parse("M96,24a72,72,0,1,0,72,72A72,72,0,0,0,96,24Zm0,129a56.8216,56.8216,0,0,1-40.3051-16.6949L96,96,55.6949,55.6949a57,57,0,0,1,80.61,0L96,96l40.3051,40.3051A56.822,56.822,0,0,1,96,153Z"),
            Width = 24 * 8,
            Height = 24 * 8,
            Margin = new Thickness(-22),
        };

        // Passes 100 as the converter's reference size rather than the Path's own 192. A
        // StrokeThickness of 2 in a 20-pixel view becomes 2 * 100 / 20 = 10 geometry units.
        SetShapeBindings(bore, false, 100);
        return bore;
    }

    /// <summary>
    /// The negative margin of 2 shrinks the 24-unit box to 20 units for measuring, while the
    /// converter still uses 24 as the reference size.
    /// </summary>
    private Path CreateStarShape()
    {
        var shape = new Path
        {
            Data = Geometry.Parse("M12,17.27L18.18,21L16.54,13.97L22,9.24L14.81,8.62L12,2L9.19,8.62L2,9.24L7.45,13.97L5.82,21L12,17.27Z"),
            Width = 24,
            Height = 24,
            Margin = new Thickness(-2),
        };

        SetShapeBindings(shape, false, 24);
        return shape;
    }

    /// <summary>
    /// The points span x from 2 to 8 and y from 0 to 10 inside a 10 by 10 element. Because no size
    /// is passed, SetShapeBindings uses 10 as the converter's reference size.
    /// </summary>
    private Polygon CreateDiamondShape()
    {
        var diamondHeight = 10;
        var diamondWidth = 10;

        var diamond = new Polygon();
        SetShapeBindings(diamond, false);
        diamond.Points = new PointCollection
        {
            new(5, 0),
            new(8, 5),
            new(5, 10),
            new(2, 5),
        };
        diamond.Height = diamondHeight;
        diamond.Width = diamondWidth;

        return diamond;
    }

    /// <summary>
    /// Uses the same 10-unit frame and reference size as the diamond, with points spanning x from 2
    /// to 8 and y from 2 to 7.
    /// </summary>
    private Polygon CreateTriangleShape()
    {
        var polygon = new Polygon();
        SetShapeBindings(polygon, false);
        polygon.Points = new PointCollection
        {
            new(5, 2),
            new(8, 7),
            new(2, 7),
        };
        polygon.Height = 10;
        polygon.Width = 10;

        return polygon;
    }

    /// <summary>
    /// Builds a fresh plus and rotates it, so X and Plus never share a Polygon instance. The
    /// rotation is a RenderTransform, which WPF applies after layout, so the Viewbox measures the
    /// unrotated plus.
    /// </summary>
    private Polygon CreateXShape()
    {
        var polygon = CreatePlusShape();

        polygon.RenderTransform = new RotateTransform(45);
        polygon.RenderTransformOrigin = new Point(0.5, 0.5);

        return polygon;
    }

    /// <summary>
    /// Twelve points trace a cross whose arms are 2 units wide inside a 0 to 10 square. No Width or
    /// Height is set, so the element's size comes from the extent of the points.
    /// </summary>
    private Polygon CreatePlusShape()
    {
        var plus = new Polygon();
        SetShapeBindings(plus, false);
        plus.Points = new PointCollection
        {
            new(4, 0),
            new(6, 0),
            new(6, 4),
            new(10, 4),
            new(10, 6),
            new(6, 6),
            new(6, 10),
            new(4, 10),
            new(4, 6),
            new(0, 6),
            new(0, 4),
            new(4, 4),
        };

        return plus;
    }

    /// <summary>
    /// Although the dot is not placed in the Viewbox, passing false still sends its StrokeThickness
    /// through the converter with the default reference size of 10. Its diameter depends on Scale
    /// at build time and runs from 6 for ExtraSmall to 20 for ExtraLarge; any other ScaleSize value
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private Ellipse CreateDotShape()
    {
        var dot = new Ellipse();

        SetShapeBindings(dot, false);

        switch (Scale)
        {
            case ScaleSize.Normal:
                dot.Width = 10;
                dot.Height = 10;
                break;
            case ScaleSize.ExtraSmall:
                dot.Width = 6;
                dot.Height = 6;
                break;

            case ScaleSize.Small:
                dot.Width = 8;
                dot.Height = 8;
                break;

            case ScaleSize.Large:
                dot.Width = 15;
                dot.Height = 15;
                break;

            case ScaleSize.ExtraLarge:
                dot.Width = 20;
                dot.Height = 20;
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        return dot;
    }

    /// <summary>
    /// Width and Height bind to the view's own Width and Height, and StrokeThickness passes through
    /// unconverted.
    /// </summary>
    private Rectangle CreateSquareShape()
    {
        var square = new Rectangle();

        SetShapeBindings(square);

        return square;
    }

    /// <summary>
    /// Uses the same size and unconverted stroke bindings as the square.
    /// </summary>
    private Ellipse CreateCircleShape()
    {
        var circle = new Ellipse();

        SetShapeBindings(circle);

        return circle;
    }

    /// <summary>
    /// When bindSize is true, Width and Height bind to the view and StrokeThickness is left
    /// unconverted. When it is false, the size bindings are skipped and a converter is attached
    /// that holds this view and shapeSize, with 10 used when shapeSize is null. Every binding looks
    /// for the first ShapeIconView ancestor, so it resolves only after the shape is placed under
    /// this view.
    /// </summary>
    private void SetShapeBindings(Shape shape, bool bindSize = true, double? shapeSize = null)
    {
        if (bindSize)
        {
            shape.SetBinding(FrameworkElement.WidthProperty,
                new Binding("Width")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ShapeIconView), 1),
                });

            shape.SetBinding(FrameworkElement.HeightProperty,
                new Binding("Height")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ShapeIconView), 1),
                });
        }

        // The converter reads this view's Width and actual size each time the binding transfers a
        // value.
        shape.SetBinding(Shape.StrokeThicknessProperty,
            new Binding("StrokeThickness")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ShapeIconView), 1),
                Converter = bindSize ? null : new ViewBoxShapeToStrokeThicknessRatioConverter(this, shapeSize ?? 10),
            });

        shape.SetBinding(Shape.FillProperty,
            new Binding("Fill")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ShapeIconView), 1),
            });

        shape.SetBinding(Shape.StrokeProperty,
            new Binding("Stroke")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ShapeIconView), 1),
            });
    }
}

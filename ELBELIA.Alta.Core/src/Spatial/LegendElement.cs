using System;
using System.Globalization;
using System.Windows.Media;
using DorneBex.Mvvm;
using ELBELIA.Alta.Properties;
using System.Windows;

namespace ELBELIA.Alta.Spatial
{
    /// <summary>
    /// Simple legend element with an icon and a description
    /// </summary>
    public class LegendElement
    {
        /// <summary>
        /// Constructor for LegendElement with <see cref="description" />
        /// </summary>
        /// <param name="color">Color to use as background of the presented symbol</param>
        /// <param name="description">Description of color</param>
        /// <param name="dispatcher"></param>
        public LegendElement(Color color, string description, IDispatcher dispatcher)
        {
            // The stroke has to be set before the symbol is built, because CreateSymbolFromColor
            // copies StrokeBrush and StrokeThickness into the rectangle at creation time; changing
            // them later does not update the symbol.
            StrokeBrush = Brushes.Black;
            StrokeThickness = 2;
            if (description == null)
            {
                throw new ArgumentNullException(nameof(description));
            }

            // The symbol is a WPF element, so it is created through the dispatcher; the brush is
            // frozen so it can be shared across threads.
            dispatcher.Invoke(() => CreateSymbolFromColor(color));
            Description = description;
        }

        /// <summary>
        /// Constructor for legend element with <see cref="SpatialStyle"/>
        /// </summary>
        /// <param name="style"></param>
        /// <param name="description"></param>
        /// <param name="dispatcher"></param>
        public LegendElement(SpatialStyle style, string description, IDispatcher dispatcher)
        {
            Description = description;
            // A zero border thickness falls back to the same black 2-pixel stroke as the colour
            // constructor, so the symbol always gets a visible outline.
            if (style.BorderThickness == 0)
            {
                StrokeBrush = Brushes.Black;
                StrokeThickness = 2;

            }
            else
            {
                StrokeThickness = style.BorderThickness;
                StrokeBrush = new SolidColorBrush(style.BorderBrush);
                // Freezing makes the border brush immutable and usable from the dispatcher thread
                // that builds the symbol.
                StrokeBrush.Freeze();
            }

            // Runs after the stroke is set, since CreateSymbolFromSpatialStyle reads StrokeBrush
            // and StrokeThickness.
            dispatcher.Invoke(() => CreateSymbolFromSpatialStyle(style));
        }

        public string Description { get; }

        /// <summary>
        /// Border brush to use for the legend element
        /// </summary>
        public Brush StrokeBrush { get; set; }

        /// <summary>
        /// Border thickness to use for the legend element
        /// </summary>
        public int StrokeThickness { get; set; }

        /// <summary>
        /// Visual representation of the legend element symbol
        /// </summary>
        public UIElement Symbol { get; private set; }

        /// <inheritdoc />
        public bool Equals(LegendElement other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Symbols are compared with object.Equals, which for UI elements is reference
            // identity, so two elements built separately from the same colour are not equal.
            return Equals(other.Symbol, Symbol) && Equals(other.Description, Description);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Exact type match: an instance of a derived class never equals a LegendElement.
            if (obj.GetType() != typeof(LegendElement))
            {
                return false;
            }

            return Equals((LegendElement)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Only the description feeds the hash, which stays consistent with Equals because
            // equal elements share a description.
            if (Description == null)
            {
                return 0;
            }

            return Description.GetHashCode();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                Resource.LegendElement_ToString_Symbol___0___Description___1_,
                Symbol,
                Description);
        }

        /// <summary>
        /// Create a legend symbol from a brush color
        /// </summary>
        /// <param name="color"></param>
        private void CreateSymbolFromColor(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();

            Symbol = new System.Windows.Shapes.Rectangle
            {
                Fill = brush, 
                Stroke = StrokeBrush, 
                StrokeThickness = StrokeThickness,
                Height = 30, 
                Width = 40
            };
        }

        /// <summary>
        /// Create a legend symbol from a SpatialStyle
        /// </summary>
        /// <param name="style"></param>
        private void CreateSymbolFromSpatialStyle(SpatialStyle style)
        {
            // The rectangle stretches to fill the 40 by 30 grid and the sample text is centred on
            // top of it.
            var fill = GetFillBrush(style.FillColors);

            var rectangle = new System.Windows.Shapes.Rectangle()
            {
                Fill = fill,
                Stroke = StrokeBrush,
                StrokeThickness = StrokeThickness
            };

            var text = new System.Windows.Controls.TextBlock()
            {
                Text = style.SampleText,
                Foreground = style.TextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var grid = new System.Windows.Controls.Grid()
            {
                Width = 40,
                Height = 30
            };


            grid.Children.Add(rectangle);
            grid.Children.Add(text);

            Symbol = grid;
        }

        /// <summary>
        /// Return a brush using the given colors.
        /// If the given array has only one element, it it returns a simple color brush.
        /// Else, it returns a gradient brush with given colors using a waterfall.
        /// </summary>
        /// <param name="styleColors"></param>
        /// <returns></returns>
        private Brush GetFillBrush(Color[] styleColors)
        {
            // With one colour a solid brush is returned; with several, each colour fills an equal
            // hard-edged band.
            if (styleColors.Length == 1)
            {
                var brush = new SolidColorBrush(styleColors[0]);
                brush.Freeze();
                return brush;
            }

            var stops = new GradientStopCollection();
            double increment = styleColors.Length;
            double offset = 0;

            // Two stops per colour at the same colour make sharp steps rather than blends. For
            // three colours the offsets are 0 to 1/3, 1/3 to 2/3, and 2/3 to 1.
            foreach (var color in styleColors)
            {
                stops.Add(new GradientStop(color, offset / increment));
                offset = offset + 1;

                stops.Add(new GradientStop(color, offset / increment));
            }

            return new LinearGradientBrush(stops);
        }
    }
}

/*
 * Builds the column layout of a calibration cycle table at run time from the flags and constituent
 * list of a ChamberCalibrationCycleViewModel. InvalidateGridColumns is the hub. It runs on
 * construction, on a new DataContext, when the constituent collection changes and when the
 * moisture or test weight flags change. It replaces the header columns in TopGrid, then calls
 * RebuildItemTemplate to make a matching row template and RedistributeGridColumns to size the
 * columns. Header and row columns share size groups named Col0, Col1 and so on, so the order of
 * _dynamicColumns fixes both, and widths are recomputed on resize and after the row collection
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Wpf.Views;

namespace ELBELIA.Devices.HSeriesGG.Views
{
    [AutoView(typeof(ChamberCalibrationCycleViewModel))]
    public partial class ChamberCalibrationCycleView : IWinView<ChamberCalibrationCycleViewModel>
    {
        /// <summary>
        /// Columns added by the last InvalidateGridColumns run. They are kept so the next run can
        /// remove exactly their definitions and headers from TopGrid, and so RebuildItemTemplate
        /// can lay out row cells in the same order.
        /// </summary>
        private readonly List<DynamicColumn> _dynamicColumns;
        /// <summary>
        /// Set when the row collection changes and cleared by OnCycleDataLayoutUpdated once the
        /// columns have been resized, so the resize happens once per change rather than on every
        /// layout pass.
        /// </summary>
        private bool _gridResizePending;

        public ChamberCalibrationCycleView()
        {
            _dynamicColumns = new List<DynamicColumn>();

            // Every DataContext change rebuilds the columns and subscribes to the new view model.
            DataContextChanged += OnDataContextChanged;

            InitializeComponent();

            // Runs after InitializeComponent because it touches TopGrid and CycleDataItemsControl,
            // which InitializeComponent connects; it does nothing unless the DataContext is
            // already the view model.
            InvalidateGridColumns();

            ((INotifyCollectionChanged)CycleDataItemsControl.Items).CollectionChanged += OnCycleDataChanged;
            // Item changes only raise a flag, and the resize waits for the next layout pass, after
            // layout has run for the new rows.
            CycleDataItemsControl.LayoutUpdated += OnCycleDataLayoutUpdated;
        }

        /// <summary>
        /// Builds a column whose header is the given icon, tinted with the same brush as the row
        /// values. The row cell is a CycleDataItem factory bound to the binding path on each row
        /// item, with an optional reference value path.
        /// </summary>
        private static DynamicColumn CreateImageColumn(string binding, string? referenceBinding, Brush foreground, AppIconView icon)
        {
            var cycleItem = new FrameworkElementFactory(typeof(CycleDataItem));
            cycleItem.SetBinding(CycleDataItem.ValueProperty, new Binding(binding));
            cycleItem.SetValue(ForegroundProperty, foreground);
            cycleItem.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            if (referenceBinding != null)
            {
                cycleItem.SetBinding(CycleDataItem.ReferenceValueProperty, new Binding(referenceBinding));
            }

            if (referenceBinding != null)
            {
                cycleItem.SetBinding(CycleDataItem.ReferenceValueProperty, new Binding(referenceBinding));
            }
            else
            {
                cycleItem.SetValue(CycleDataItem.ReferenceValueProperty, string.Empty);
            }

            // The icon gets the foreground brush so header and values share a colour; its height
            // and margin are fixed here.
            icon.IconColor = foreground;
            icon.Height = 24;
            icon.Margin = new Thickness(10);

            // Star width is only a starting value; RedistributeGridColumns later replaces it with
            // an equal pixel width.
            var definition = new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            };

            return new DynamicColumn
            {
                CycleItem = cycleItem,
                Definition = definition,
                Header = icon
            };
        }

        /// <summary>
        /// Works like CreateImageColumn but with black values and a text header; it is used for the
        /// voltage column and for each constituent.
        /// </summary>
        private static DynamicColumn CreateTextColumn(string binding, string? referenceBinding, string text)
        {
            var cycleItem = new FrameworkElementFactory(typeof(CycleDataItem));
            cycleItem.SetBinding(CycleDataItem.ValueProperty, new Binding(binding));
            cycleItem.SetValue(ForegroundProperty, Brushes.Black);
            cycleItem.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            if (referenceBinding != null)
            {
                cycleItem.SetBinding(CycleDataItem.ReferenceValueProperty, new Binding(referenceBinding));
            }
            else
            {
                cycleItem.SetValue(CycleDataItem.ReferenceValueProperty, string.Empty);
            }

            var textBlock = new TextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 18,
                Padding = new Thickness(5, 0, 5, 0)
            };

            var definition = new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            };

            return new DynamicColumn
            {
                CycleItem = cycleItem,
                Definition = definition,
                Header = textBlock
            };
        }

        /// <summary>
        /// Keeps the columns equal in width whenever the view is resized.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            RedistributeGridColumns();
        }

        /// <summary>
        /// Only the three flags that decide which columns exist trigger a rebuild. The rebuild goes
        /// through the view's Dispatcher since it changes UI elements.
        /// </summary>
        private void ChamberVm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ChamberCalibrationCycleViewModel.HasMoisture):
                case nameof(ChamberCalibrationCycleViewModel.HasM2Moisture):
                case nameof(ChamberCalibrationCycleViewModel.HasTestWeight):
                    Dispatcher!.SafeBeginInvoke(InvalidateGridColumns);
                    break;
            }
        }

        /// <summary>
        /// Splits TopGrid's current width evenly over all its column definitions, for example 600
        /// pixels over 4 columns gives 150 each, and returns 0 when there are no columns.
        /// </summary>
        private double GetColumnWidth()
        {
            // Avoid division by 0
            if (TopGrid.ColumnDefinitions.Count == 0)
            {
                return 0;
            }

            var totalWidth = TopGrid.ActualWidth;
            return totalWidth / TopGrid.ColumnDefinitions.Count;
        }

        private void InvalidateGridColumns()
        {
            // Without the expected view model there is nothing to build, and the existing columns
            // stay as they are.
            if (DataContext is not ChamberCalibrationCycleViewModel chamberVm)
            {
                return;
            }

            // Remove existing dynamic columns
            foreach (var column in _dynamicColumns)
            {
                TopGrid.ColumnDefinitions.Remove(column.Definition);
                TopGrid.Children.Remove(column.Header);
            }

            // Every Separator child of TopGrid is removed, not just those of the dynamic columns.
            // ToList takes a copy first so the Children collection is not changed while it is
            // being enumerated.
            TopGrid.Children.OfType<Separator>()
                .ToList()
                .ForEach(s => TopGrid.Children.Remove(s));

            _dynamicColumns.Clear();

            // The logic to add columns is as follows:
            //
            // Voltage is added when moisture is present and there are no constituents
            // Weight is added when test weight is present, as an icon + value image
            // Moisture(s) is/are added when they are present, as an icon + value image
            // Test weight is added when it is present, as an icon + value image
            // Constituents are added when they are present

            if (chamberVm.HasMoisture && !chamberVm.ConstituentEntryViewModels.Any())
            {
                _dynamicColumns.Add(CreateTextColumn(nameof(CycleInfo.DisplayPlot), null, Resource.Volt));
            }

            if (chamberVm.HasTestWeight)
            {
                _dynamicColumns.Add(
                    CreateImageColumn(
                        nameof(CycleInfo.Weight),
                        null,
                        Brushes.LimeGreen,
                        new AppIconView { Icon = AppIcon.TestWeight }));
            }

            if (chamberVm.HasMoisture)
            {
                _dynamicColumns.Add(
                    CreateImageColumn(
                        nameof(CycleInfo.Moisture),
                        nameof(CycleInfo.Moisture2),
                        Brushes.DodgerBlue,
                        new AppIconView { Icon = AppIcon.WaterPercent}));
            }

            if (chamberVm.HasM2Moisture)
            {
                _dynamicColumns.Add(
                    CreateImageColumn(
                        nameof(CycleInfo.Moisture),
                        null,
                        Brushes.DodgerBlue,
                        new AppIconView { Icon = AppIcon.WaterPercent}));
            }

            if (chamberVm.HasTestWeight)
            {
                _dynamicColumns.Add(
                    CreateImageColumn(
                        nameof(CycleInfo.TestWeight),
                        null,
                        Brushes.DarkOrange,
                        new AppIconView { Icon = AppIcon.TestTube}));
            }

            // Each constituent binds through an indexer keyed by its lower-cased display name. For
            // example, DisplayName Protein gives Constituents[protein] for the value and
            // ReferenceConstituents[protein] for the reference, while the header keeps the
            // original case.
            foreach (var constituent in chamberVm.ConstituentEntryViewModels)
            {
                _dynamicColumns.Add(
                    CreateTextColumn(
                        $"{nameof(CycleInfo.Constituents)}[{constituent.DisplayName.ToLowerInvariant()}]",
                        $"ReferenceConstituents[{constituent.DisplayName.ToLowerInvariant()}]",
                        constituent.DisplayName));
            }

            // Add the new columns
            var index = 0;
            // Dynamic columns take grid columns 1 to n and shared size groups Col1 to Coln in list
            // order. Column 0 and group Col0 are left to the cycle number, matching the template
            // RebuildItemTemplate builds.
            _dynamicColumns.ForEach(c =>
            {
                var col = index + 1;
                c.Definition.SharedSizeGroup = $@"Col{col}";
                TopGrid.ColumnDefinitions.Add(c.Definition);

                // ReSharper disable once CanExtractXamlLocalizableStringCSharp
                Grid.SetColumn(c.Header, col);
                c.Header.SetValue(MarginProperty, new Thickness(4));

                // ReSharper disable once CanExtractXamlLocalizableStringCSharp
                var s = new Separator
                {
                    Margin = new Thickness(0, 0, 4, 0),
                    Style = TryFindResource(ToolBar.SeparatorStyleKey) as Style,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // Each column gets its own separator, aligned to the left edge of the same cell as
                // its header.
                Grid.SetColumn(s, col);

                TopGrid.Children.Add(c.Header);
                TopGrid.Children.Add(s);

                index++;
            });

            // The items control and its separator span all TopGrid columns so the rows line up
            // under the headers.
            Grid.SetColumnSpan(CycleDataItemsControl, TopGrid.ColumnDefinitions.Count);
            Grid.SetColumnSpan(CycleDataItemsSeparator, TopGrid.ColumnDefinitions.Count);

            // The template is rebuilt after the header columns so it sees the new _dynamicColumns;
            // widths are then evened out across the new column set.
            RebuildItemTemplate();
            RedistributeGridColumns();
        }

        private void OnConstituentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Adding or removing a constituent changes the column set, so the whole layout is
            // rebuilt.
            InvalidateGridColumns();
        }

        private void OnCycleDataChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            _gridResizePending = true;
        }

        private void OnCycleDataLayoutUpdated(object? sender, EventArgs e)
        {
            if (!_gridResizePending)
            {
                return;
            }

            // The flag is cleared only after resizing, so later layout passes return at once until
            // the row collection changes again.
            RedistributeGridColumns();
            _gridResizePending = false;
        }

        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Columns are rebuilt before the type check below. For any other DataContext,
            // InvalidateGridColumns also returns early and leaves the current columns in place.
            InvalidateGridColumns();

            if (DataContext is not ChamberCalibrationCycleViewModel chamberVm)
            {
                return;
            }

            if (chamberVm.ConstituentEntryViewModels is INotifyCollectionChanged { } constituentsChanged)
            {
                constituentsChanged.CollectionChanged += OnConstituentsChanged;
            }

            if (chamberVm.CycleData is INotifyCollectionChanged { } cycleDataChanged)
            {
                // Each change to the cycle data scrolls to the latest row. ScrollToEnd runs
                // directly on the UI thread and is otherwise posted to the Dispatcher.
                cycleDataChanged.CollectionChanged += (_, _) =>
                {
                    if (Dispatcher.CheckAccess())
                    {
                        ScrollViewer.ScrollToEnd();
                    }
                    else
                    {
                        Dispatcher!.BeginInvoke(() =>
                        {
                            ScrollViewer.ScrollToEnd();
                        });
                    }
                };
            }

            chamberVm.PropertyChanged += ChamberVm_PropertyChanged;
        }

        private void RebuildItemTemplate()
        {
            // Builds the row template from scratch: an outer Grid per row with an alternating
            // background and the cycle number cell in column 0. Each dynamic column then adds a
            // column in the matching shared size group, its value cell and a separator.
            var dt = new DataTemplate();

            // ReSharper disable once CanExtractXamlLocalizableStringCSharp
            var outerGrid = new FrameworkElementFactory(typeof(Grid));
            // A Binding with no path passes the row item itself to the converter, which picks the
            // background from its PlotNumber.
            outerGrid.SetValue(BackgroundProperty, new Binding
            {
                Converter = new CycleDataBackgroundColorConverter()
            });

            var columnDefinition = new FrameworkElementFactory(typeof(ColumnDefinition));
            columnDefinition.SetValue(DefinitionBase.SharedSizeGroupProperty, $@"Col0");
            outerGrid.AppendChild(columnDefinition);

            // Add the cycle number column
            // ReSharper disable once CanExtractXamlLocalizableStringCSharp
            var cell = new FrameworkElementFactory(typeof(CycleDataCycleNumberCell));
            cell.SetValue(Grid.ColumnProperty, 0);
            outerGrid.AppendChild(cell);

            // Add the rest of the columns
            for (var col = 1; col <= _dynamicColumns.Count; col++)
            {
                var columnInfo = _dynamicColumns[col - 1];

                var def = new FrameworkElementFactory(typeof(ColumnDefinition));
                def.SetValue(DefinitionBase.SharedSizeGroupProperty, $@"Col{col}");
                outerGrid.AppendChild(def);

                // Margin and column are set on the factory stored in DynamicColumn, so the value
                // cell for list entry col - 1 lands in grid column col, like its header.
                columnInfo.CycleItem.SetValue(MarginProperty, new Thickness(4));
                columnInfo.CycleItem.SetValue(Grid.ColumnProperty, col);
                outerGrid.AppendChild(columnInfo.CycleItem);

                // ReSharper disable once CanExtractXamlLocalizableStringCSharp
                var separator = new FrameworkElementFactory(typeof(Separator));
                separator.SetValue(StyleProperty, TryFindResource(ToolBar.SeparatorStyleKey));
                separator.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
                separator.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
                separator.SetValue(Grid.ColumnProperty, col);
                outerGrid.AppendChild(separator);
            }

            dt.VisualTree = outerGrid;
            // Assigning a new template makes the items control regenerate its rows with the new
            // columns.
            CycleDataItemsControl.ItemTemplate = dt;
        }

        /// <summary>
        /// Sets every TopGrid column, including any not added here, to the same fixed pixel width
        /// from GetColumnWidth, replacing the star widths; with no columns the loop does nothing.
        /// </summary>
        private void RedistributeGridColumns()
        {
            var width = GetColumnWidth();

            foreach (var column in TopGrid.ColumnDefinitions)
            {
                column.Width = new GridLength(width);
            }
        }

        /// <summary>
        /// Ties the parts of one column together: the row cell factory used by RebuildItemTemplate,
        /// plus the header definition and element placed in TopGrid.
        /// </summary>
        private class DynamicColumn
        {
            public required FrameworkElementFactory CycleItem { get; init; }
            public required ColumnDefinition Definition { get; init; }
            public required UIElement Header { get; init; }
        }

        /// <summary>
        /// Alternates row backgrounds by plot number: even numbers get AlternatingBrush and odd
        /// ones white, so PlotNumber 4 gives the alternating shade and 5 gives white. Anything that
        /// is not a CycleInfo gets a transparent background.
        /// </summary>
        private sealed class CycleDataBackgroundColorConverter : IValueConverter
        {
            private static readonly SolidColorBrush AlternatingBrush = new((Color)ColorConverter.ConvertFromString("#EEEEEE")!);

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value is not CycleInfo cycle)
                {
                    return Brushes.Transparent;
                }

                return cycle.PlotNumber % 2 == 0 ? AlternatingBrush : Brushes.White;
            }

            /// <summary>
            /// The conversion is one-way only; converting back throws.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}

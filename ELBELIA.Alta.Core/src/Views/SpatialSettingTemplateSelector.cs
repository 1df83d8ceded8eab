using System;
using System.Windows;
using System.Windows.Controls;

using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels.Spatial;

namespace ELBELIA.Alta.Views
{
    /// <summary>
    /// Spatial Settings Template Selector class builds a new view based on the type of data that is passed under the Datacontext.
    /// </summary>
    public class SpatialSettingTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Gets and sets the Datatemplate for an ISelectableMapSetting.
        /// </summary>
        public DataTemplate SelectableMapSettingTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the Datatemplate for a ColorPalette.
        /// </summary>
        public DataTemplate ColorPaletteTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the Datatemplate for a NumericMapSetting.
        /// </summary>
        public DataTemplate NumericMapSettingTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the Datatemplate for a StringFilterComparison.
        /// </summary>
        public DataTemplate StringFilterComparisonTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the Datatemplate for a StringSpatialSetting.
        /// </summary>
        public DataTemplate StringSpatialSettingTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the Datatemplate for a DecimalSpatialSetting.
        /// </summary>
        public DataTemplate DecimalSpatialSettingTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// This method decides which Datatype to return based on the object passed in.
        /// </summary>
        /// <param name="item">Object</param>
        /// <param name="container">Dependency Object</param>
        /// <returns>DataTemplate</returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Cases are tried in order, so an item matching several types gets the first template
            // that is set; a null template property makes that case fall through to later ones.
            switch (item)
            {
                case null:
                    return null;
                case ISelectableMapSetting _ when SelectableMapSettingTemplate != null:
                    return SelectableMapSettingTemplate;
                case ColorPalette _ when ColorPaletteTemplate != null:
                    return ColorPaletteTemplate;
                case NumericMapSetting _ when NumericMapSettingTemplate != null:
                    return this.NumericMapSettingTemplate;
                case StringFilterComparison _ when StringFilterComparisonTemplate != null:
                    return this.StringFilterComparisonTemplate;
                case StringSpatialSetting _ when StringSpatialSettingTemplate != null:
                    return this.StringSpatialSettingTemplate;
                case DecimalSpatialSetting _ when DecimalSpatialSettingTemplate != null:
                    return this.DecimalSpatialSettingTemplate;
                default:
                    // Reached for unmatched types or when every matching template is unset,
                    // leaving the choice to the base selector.
                    return base.SelectTemplate(item, container);
            }
        }
    }
}

/*
 * Holds one display row for a cycle: its formatted readings, flags and a delete command. Fields
 * marked with the toolkit attribute become generated properties that raise change notifications,
 * while the plain properties are mostly fixed by the constructor or set internally and notify
 * nothing. Setting DeleteCommand runs the generated change hook, which turns ShowDelete on, so the
 * delete control appears only once a command exists. The two dictionaries start empty rather than
 * null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.ViewModel;
using System.Collections.Generic;
using System.Windows.Input;
namespace ELBELIA.Devices.HSeriesGG.ViewModels
{
    /// <summary>
    /// A single row of information about a cycle and its readings.
    /// </summary>
    public sealed partial class CycleInfo : ViewModelBase
    {
        /// <summary>
        /// The generated DeleteCommand property calls OnDeleteCommandChanged after its value
        /// changes.
        /// </summary>
        [ObservableProperty]
        private ICommand _deleteCommand;

        [ObservableProperty]
        private string _displayCycleNumber2;

        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private string _moisture2;

        [ObservableProperty]
        private int _plotNumber;

        [ObservableProperty]
        private bool _showDelete;

        [ObservableProperty]
        private string _testWeight2;

        [ObservableProperty]
        private string _weight2;

        /// <summary>
        /// The dictionary of constituents from the corresponding database entry.
        /// </summary>
        public Dictionary<string, string> Constituents { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The dictionary of reference constituents from the corresponding database entry.
        /// </summary>
        public Dictionary<string, string> ReferenceConstituents { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Copies each argument into its property, and the get-only ones cannot change afterwards.
        /// The generated Weight2, Moisture2, TestWeight2 and DisplayCycleNumber2 are not set here
        /// and stay null until assigned.
        /// </summary>
        public CycleInfo(
            string displayPlot,
            string displayCycleNumber,
            string weight,
            string moisture,
            string testWeight,
            bool isFlush,
            bool meetsMinimumWeight,
            bool showPlotColumn,
            int plotNumber,
            CycleType type,
            int maxSubCycleCount,
            int observer,
            int totalObservers)
        {
            this.ShowPlotColumn = showPlotColumn;
            this.MeetsMinimumWeight = meetsMinimumWeight;
            this.DisplayPlot = displayPlot;
            this.DisplayCycleNumber = displayCycleNumber;
            this.Weight = weight;
            this.Moisture = moisture;
            this.TestWeight = testWeight;
            this.IsFlush = isFlush;
            this.PlotNumber = plotNumber;
            this.Type = type;
            this.MaxSubCycleCount = maxSubCycleCount;
            this.Observer = observer;
            this.TotalObservers = totalObservers;
        }

        public string DisplayCycleNumber { get; }

        public string DisplayPlot { get; internal set; }

        /// <summary>
        /// Returns the localized flush label for flush rows and an empty string otherwise. Since
        /// IsFlush is get-only, the result never changes for a given row.
        /// </summary>
        public string FlushString
        {
            get
            {
                if (!this.IsFlush)
                {
                    return string.Empty;
                }
                return ELBELIA.Alta.Properties.Resource.CycleInfo_FlushString__Flush_;
            }
        }

        public bool IsFlush { get; }

        public string M2Moisture { get; internal set; }

        public int MaxSubCycleCount { get; }
        public bool MeetsMinimumWeight { get; }

        public string Moisture { get; internal set; }

        public string MoistureVoltage { get; internal set; }

        /// <summary>
        /// Observer and TotalObservers can be set publicly but raise no change notification, so a
        /// bound view will not refresh on its own.
        /// </summary>
        public int Observer { get; set; }

        public string OscF { get; internal set; }

        public string OscV { get; internal set; }

        public string ProbeTemperature { get; internal set; }

        public bool ShowPlotColumn { get; }

        public string TestWeight { get; internal set; }

        public string Timestamp { get; internal set; }

        public int TotalObservers { get; set; }

        public CycleType Type { get; }

        public string Weight { get; internal set; }

        public enum CycleType
        {
            Plot,
            Cycle,
            SubCycle
        }

        /// <summary>
        /// A null command leaves ShowDelete as it was, so once shown the delete control stays
        /// visible.
        /// </summary>
        partial void OnDeleteCommandChanged(ICommand value)
        {
            if (value != null)
            {
                this.ShowDelete = true;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DynamicData;
using ELBELIA.Alta;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG.ViewModels
{
    /// <summary>
    /// Base for producing a screen <see cref="ViewModelBase" /> that has additional real-time data
    /// <para>
    ///   Any time a device emits new real-time data, the <see cref="DataSources" /> collection is updated
    /// to include the new real-time data in our list and those updates can be bound to our view automatically.
    /// </para>
    /// </summary>
    public abstract class RealTimeDataViewModel<T> : ScreenViewModel<T>, IRealTimeDataViewModel where T : class, IScreenChangeMessage
    {
        private readonly SourceList<RealTimeDataSourceViewModel> _realTimeSourceList;
        private readonly ReadOnlyObservableCollection<RealTimeDataSourceViewModel> _sources;

        protected RealTimeDataViewModel(IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            // The source list is owned by this screen and disposed with it, along with the binding
            // subscription.
            _realTimeSourceList = new SourceList<RealTimeDataSourceViewModel>()
                .DisposeWith(this);

            // register our dispatcher to changeset updates, so our sources collection
            //   is safely updated on the UI thread
            _realTimeSourceList.Connect()
                .ObserveOnUI(dispatcher)
                .Bind(out _sources)
                .Subscribe()
                .DisposeWith(this);
        }

        /// <summary>
        /// Maintains the list of <see cref="RealTimeDataSourceViewModel" />s
        /// <para>This collection is updated on the UI thread.</para>
        /// </summary>
        public IReadOnlyList<RealTimeDataSourceViewModel> DataSources => _sources;

        /// <summary>
        /// May be called from any thread; the bound DataSources only reflect the addition after the
        /// dispatcher delivers the changeset.
        /// </summary>
        protected void AddRealTimeData(RealTimeDataSourceViewModel realTimeData)
        {
            _realTimeSourceList.Add(realTimeData);
        }
    }
}

using System.Collections.Generic;
using System.Threading.Tasks;
using ELBELIA.Alta.Setup;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup
{
    /// <seealso cref="PersistableSetupItem" />
    /// <seealso cref="ELBELIA.Alta.Setup.IPersistableSetupList" />
    public class PreferenceSetupItemWrapper<TView, TViewModel> : PersistableSetupItem, IPersistableSetupList
        where TView : IView, new()
        where TViewModel : IPreferenceSetupItem
    {
        private TViewModel _viewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="PreferenceSetupItemWrapper{TView, TViewModel}"/> class.
        /// </summary>
        /// <param name="displayName">The display name.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="viewFactory"></param>
        /// <param name="viewModelLocator">The view model locator.</param>
        /// <param name="loggerFactory"></param>
        public PreferenceSetupItemWrapper(string displayName, IPersistableSetupList parent, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
            : base(parent, viewFactory, viewModelLocator, loggerFactory)
        {
            DisplayName = displayName;

            _viewModel = ViewModelLocator.GetViewModel<TViewModel>(MirusViewContext.Setup);

            // The view model receives this wrapper as its list, so its dirty and invalid reports
            // come back to the methods below.
            _viewModel.OnCreate(this);
        }

        /// <value>
        /// The display name.
        /// </value>
        public override string DisplayName { get; }

        public override string Name => DisplayName;

        public override bool HasChildren => false;

        public override bool IsDirty => _viewModel.IsDirty;

        public override bool IsInvalid => _viewModel.IsInvalid;

        public override Task Save()
        {
            return _viewModel.Save();
        }

        public override void Undo()
        {
            _viewModel.Undo();
        }

        /// <summary>
        /// Adds the dirty child.
        /// </summary>
        /// <param name="child">The child.</param>
        public void AddDirtyChild(IPersistableSetupItem child)
        {
            // Adds and removes are not deduplicated here; each report is passed straight to the
            // parent, which ignores duplicates.
            ValidateChild(child);

            Parent.AddDirtyChild(this);

            OnPropertyChanged(nameof(IsDirty));
        }

        /// <summary>
        /// Adds the invalid child.
        /// </summary>
        /// <param name="child">The child.</param>
        public void AddInvalidChild(IPersistableSetupItem child)
        {
            ValidateChild(child);

            Parent.AddInvalidChild(this);

            OnPropertyChanged(nameof(IsInvalid));
        }

        /// <summary>
        /// Removes the dirty child.
        /// </summary>
        /// <param name="child">The child.</param>
        public void RemoveDirtyChild(IPersistableSetupItem child)
        {
            // No child check is made on removal; the parent drops this wrapper only once IsDirty
            // is false.
            if (!IsDirty)
            {
                Parent.RemoveDirtyChild(this);
            }

            OnPropertyChanged(nameof(IsDirty));
        }

        /// <summary>
        /// Removes the invalid child.
        /// </summary>
        /// <param name="child">The child.</param>
        public void RemoveInvalidChild(IPersistableSetupItem child)
        {
            if (!IsInvalid)
            {
                Parent.RemoveInvalidChild(this);
            }

            OnPropertyChanged(nameof(IsInvalid));
        }

        protected override List<ISettingPanelItem> GetChildren()
        {
            return null;
        }

        protected override object OnCreateView()
        {
            IView view = ViewFactory.CreateView<TView>();

            view.BindViewModel(_viewModel);

            return view;
        }

        private void ValidateChild(IPersistableSetupItem child)
        {
            // Accepts only a child parented by this wrapper or the hosted view model itself;
            // anything else, including null, throws.
            if (child is null || !ReferenceEquals(child.Parent, this))
            {
                if (!ReferenceEquals(child, _viewModel))
                {
                    throw new System.InvalidOperationException();
                }
            }
        }
    }
}

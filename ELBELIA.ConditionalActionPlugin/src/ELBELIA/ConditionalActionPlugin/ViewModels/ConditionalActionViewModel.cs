/*
 * Wraps one conditional action statement for list display, with a selection flag. Name and
 * IsActive read through the current Statement, so replacing Statement raises change notifications
 * for both.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ConditionalActionPlugin.ViewModels
{
    public partial class ConditionalActionViewModel : ViewModelBase
    {
        public ConditionalActionViewModel(ConditionalActionStatement conditionalActionStatement, ILogger<ConditionalActionViewModel> logger)
            : base(logger)
        {
            Statement = conditionalActionStatement;
        }

        public bool IsActive => Statement.IsActive;
        public string Name => Statement.Name;
        [ObservableProperty] private bool _isSelected = false;
        [ObservableProperty] private ConditionalActionStatement _statement;

        /// <summary>
        /// Call this after changing the held statement in place so bound views refresh Name and
        /// IsActive.
        /// </summary>
        public void Invalidate()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(IsActive));
        }

        partial void OnStatementChanged(ConditionalActionStatement value)
        {
            Invalidate();
        }
    }
}

/*
 * Defines the wizard framework: each step is a view model that lazily builds and caches its view
 * and exposes Back, Next and Ok commands, disabled by default. The wizard view model holds one
 * current step, shows that step's view, and routes its own Back, Next and Ok commands to the
 * current step's commands, taking their can-execute state from them. Every step that has been
 * current is recorded so the wizard can dispose it. The composition root registers the
 * notification view models and maps IDispatcher onto the IAsyncDispatcher registration.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorneBex.Mvvm
{
   public abstract partial class WizardStep : ViewModel.ViewModelBase
   {
      #region private attributes
      [ObservableProperty]
      private bool _showFullScreen;
      /// <summary>
      /// Cache for the view built by CreateView; GetView fills it on first use.
      /// </summary>
      private IView _view;
      #endregion

      #region contructors
      protected WizardStep()
      {
      }

      protected WizardStep(ILogger<WizardStep> logger)
       : base(logger)
      {
      }

      protected WizardStep(ILoggerFactory loggerFactory) : base(loggerFactory)
      {
      }
      #endregion

      #region public props
      [ObservableProperty]
      private bool _showButtonPanel = true;
      #endregion

      #region Step View
      /// <summary>
      /// Returns the <see cref="IView"/> for this <see cref="WizardStep"/>
      /// </summary>
      /// <remarks>
      /// Note, the view is cached, where each call will return the
      /// same view
      /// </remarks>
      public async Task<IView?> GetView()
      {
         // A null result from CreateView is not cached, so the next call invokes CreateView again.
         return _view ?? (_view = await InternalCreateView());
      }
      #endregion

      #region Back Command
      /// <summary>
      /// The step commands start disabled; a step enables one by overriding its Can method and the
      /// matching command method.
      /// </summary>
      protected virtual bool CanGoBack()
      {
         return false;
      }

      [RelayCommand(CanExecute = nameof(CanGoBack))]
      protected virtual Task Back()
      {
         return Task.CompletedTask;
      }
      #endregion

      #region Next Command
      protected virtual bool CanGoNext()
      {
         return false;
      }

      [RelayCommand(CanExecute = nameof(CanGoNext))]
      protected virtual Task Next()
      {
         return Task.CompletedTask;
      }
      #endregion

      #region Ok Command
      protected virtual bool CanSelectOk()
      {
         return false;
      }

      [RelayCommand(CanExecute = nameof(CanSelectOk))]
      protected virtual Task Ok()
      {
         return Task.CompletedTask;
      }
      #endregion

      #region protected methods
      protected abstract Task<IView?> CreateView();
      #endregion

      #region private methods
      private async Task<IView?> InternalCreateView()
      {
         IView result = await CreateView();
         // If the view already has a view model, that binding is kept rather than replaced by this
         // step.
         if (result != null && result.ViewModel == null)
         {
            // Only set view model if not created with view model, otherwise the data context may be
            // setup incorrectly.
            result.BindViewModel(this);
         }

         return result;
      }
      #endregion

      #region protected methods
      /// <summary>
      /// Invalidates the can-execute state of the step commands.
      /// </summary>
      protected virtual void InvalidateCommands()
      {
         // Refreshes the can-execute state so that command bindings query the overridden Can
         // methods again.
         OkCommand.InvalidateCanExecute();
         BackCommand.InvalidateCanExecute();
         NextCommand.InvalidateCanExecute();
      }
      #endregion
   }

   public abstract partial class WizardViewModel<
      T,
      TStep> : ScreenViewModel<T>
         where T : class, IScreenChangeMessage
         where TStep : WizardStep
   {
      #region private attribs
      /// <summary>
      /// Steps that have been current, each added once, and disposed with the wizard.
      /// </summary>
      private readonly List<TStep> _steps = new();
      [ObservableProperty] private TStep? _currentStep;
      [ObservableProperty] private IView? _currentStepContent;
      #endregion

      #region constructors
      /// <summary>
      /// Default constructor
      /// </summary>
      protected WizardViewModel() : base()
      {
      }

      protected WizardViewModel(ILogger<WizardViewModel<T, TStep>> logger)
       : base(logger) 
      {
      }
      #endregion

      #region public logic
      /// <summary>
      /// Loads the given step as the current step
      /// </summary>
      protected async Task LoadStep(TStep step)
      {
         CurrentStep = step;
         // CurrentStep is set before the view is awaited, so command state follows the new step
         // while its view may still be loading.
         CurrentStepContent = await step.GetView();
      }
      #endregion

      protected override void Dispose(bool disposing)
      {
         // The base class is disposed first, then every recorded step.
         base.Dispose(disposing);

         if (disposing)
         {
            _steps.ForEach(step => step.Dispose());
            _steps.Clear();
         }
      }

      #region Ok Async Command
      protected virtual bool CanSelectOk()
      {
         // Without a current step, or if its Ok command cannot run, the wizard's Ok is disabled.
         return CurrentStep?.OkCommand.CanExecute(null) == true;
      }

      [RelayCommand(CanExecute = nameof(CanSelectOk))]
      protected virtual Task Ok()
      {
         // The step's Ok runs first, then Message is hidden whether it succeeded or failed, and
         // awaiting t afterwards passes any fault or cancellation on to the caller.
         return CurrentStep.OkCommand.ExecuteAsync(null).ContinueWith(async t => { await Message.Hide(); await t; }).Unwrap();
      }
      #endregion

      #region Back Async Command
      private bool CanSelectBack()
      {
         return CurrentStep?.BackCommand.CanExecute(null) == true;
      }

      [RelayCommand(CanExecute = nameof(CanSelectBack))]
      private Task Back()
      {
         // CanSelectBack guarantees a current step here, since the command only runs when it
         // returns true.
         return CurrentStep.BackCommand.ExecuteAsync(null);
      }
      #endregion

      #region Next Async Command
      private bool CanSelectNext()
      {
         return CurrentStep?.NextCommand.CanExecute(null) == true;
      }

      [RelayCommand(CanExecute = nameof(CanSelectNext))]
      private Task Next()
      {
         return CurrentStep.NextCommand.ExecuteAsync(null);
      }
      #endregion

      #region Close Command
      /// <summary>
      /// Defaults to allowing close; a derived wizard can override it to block closing.
      /// </summary>
      public virtual bool CanClose()
      {
         return true;
      }
      [RelayCommand(CanExecute = nameof(CanClose))]
      private Task Close()
      {
         return Message.Hide();
      }
      #endregion

      #region private methods
      partial void OnCurrentStepChanged(TStep? value)
      {
         // A null step is not recorded, since the ForEach in Dispose would then dereference it.
         if (value != null && !_steps.Contains(value))
         {
            _steps.Add(value);
         }

         // The wizard's commands derive their state from the current step, so they are re-queried
         // whenever the step changes.
         OkCommand.NotifyCanExecuteChanged();
         BackCommand.NotifyCanExecuteChanged();
         NextCommand.NotifyCanExecuteChanged();
      }
      #endregion
   }

   /// <summary>
   /// Provides the entry point for composing the view model services
   /// </summary>
   public static class JsMvvmCompositionRoot
   {
      /// <summary>
      /// Configures the ServicesCollection for the ViewModels.
      /// </summary>
      public static void Compose(IServiceCollection serviceCollection)
      {
         // IDispatcher resolves to the same instance as IAsyncDispatcher; GetRequiredService
         // throws when IDispatcher is resolved if no IAsyncDispatcher is registered.
         serviceCollection.AddSingleton<IDispatcher>(s => s.GetRequiredService<IAsyncDispatcher>());

         // ViewModels
         serviceCollection.AddTransient<BannerViewModel>();
         // Transient registrations give each resolution a new instance.
         serviceCollection.AddTransient<ProgressViewModel>();
         serviceCollection.AddTransient<UserNotificationViewModel>();
      }
   }
}

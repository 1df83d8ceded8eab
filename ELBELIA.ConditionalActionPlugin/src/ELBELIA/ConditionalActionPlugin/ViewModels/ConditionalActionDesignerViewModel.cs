/*
 * Backs a designer screen that edits one conditional action statement: a name, an active flag, an
 * evaluation point, and lists of condition and action rows. Changing the name, the evaluation
 * point or the no-conditions flag reruns Invalidate. Invalidate rebuilds a shared error list,
 * which can also be changed through the public AddError and RemoveError. The first error is shown
 * as ErrorMessage, and any error disables Ok. OnAppeared stores the message's attachment and, when
 * editing, loads the existing statement. Ok builds a new statement from the rows and passes it
 * back through the message as the screen hides.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.ConditionalActionPlugin.Properties;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.IO;

namespace ELBELIA.ConditionalActionPlugin.ViewModels
{
    [Injectable(InjectAs.Transient)]
    public partial class ConditionalActionDesignerViewModel : ScreenViewModel<ConditionalActionDesignerMessage>
    {
        /// <summary>
        /// Holds errors in insertion order without duplicates, and ErrorMessage is reset to the
        /// first entry whenever an add or remove changes the list, so the view shows one error at a
        /// time.
        /// </summary>
        private readonly List<string> _errors = [];
        private readonly IAsyncDispatcher _dispatcher;
        private readonly ILoggerFactory _loggerFactory;

        public ObservableCollection<ActionViewModel> Actions { get; } = [];
        public ObservableCollection<ConditionViewModel> Conditions { get; } = [];

        public ConditionalActionDesignerViewModel(IApplicationServiceProvider appServices, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            AppServices = appServices ?? throw new ArgumentNullException(nameof(appServices));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

            // Add a default condition and action row for new instances.
            Actions.Add(new ActionViewModel(this, _loggerFactory));
            Conditions.Add(new ConditionViewModel(this, loggerFactory));

            var evaluationPoints = EvaluationPoint.GetEvaluationPoints();
            // Points with a SortOrder come first, in that order. A missing SortOrder counts as
            // int.MaxValue, so those points sort last. Two points without a SortOrder compare by
            // display name. Example: orders 2 and null give 2 vs int.MaxValue, so the ordered
            // point goes first.
            evaluationPoints.Sort((p1, p2) =>
            {
                if (p1.SortOrder == null && p2.SortOrder == null) return string.Compare(p1.DisplayName, p2.DisplayName);
                return p1.SortOrder.GetValueOrDefault(int.MaxValue).CompareTo(p2.SortOrder.GetValueOrDefault(int.MaxValue));
            });

            // SelectedEvaluationPoint is still null here, so the Invalidate call below records the
            // evaluation-point error until the user picks one.
            EvaluationPoints = evaluationPoints;

            // Refresh properties of the viewmodel.
            Invalidate();
        }

        /// <summary>
        /// Gets the <see cref="IApplicationServiceProvider"/> service provider.
        /// </summary>
        public IApplicationServiceProvider AppServices { get; }

        /// <summary>
        /// Gets or sets the attachment (the attachment the conditional actions were created for).
        /// </summary>
        public ConditionalActionAttachment? Attachment { get; private set; }

        /// <summary>
        /// Gets the header for the view.
        /// </summary>
        public string HeaderText => Resources.Create_a_Conditional_Action;

        /// <summary>
        /// Adds an error message.
        /// </summary>
        /// <param name="errorMessage">The error message to add.</param>
        public void AddError(string errorMessage)
        {
            // Duplicate messages are ignored, so repeated validation passes don't stack the same
            // error.
            if (!_errors.Contains(errorMessage))
            {
                _errors.Add(errorMessage);
                ErrorMessage = _errors.FirstOrDefault();
            }
        }

        /// <summary>
        /// Revalidates the current UI, updating any errors in the process.
        /// </summary>
        public void Invalidate()
        {
            // Cleared up front so the checks at the end re-add it only while the selection is
            // still invalid.
            RemoveError(Resources.InvalidEvaluationPointForConditions);

            // Validate conditional action name.
            InvalidateName();

            // Invalidate all conditions.
            foreach (ConditionViewModel condition in Conditions)
            {
                condition.Invalidate();
                // The operator joins a row to the next one, so it shows on every row but the last.
                // With three rows, indexes 0 and 1 show it; with one row, none does.
                condition.IsLogicOperatorVisible = Conditions.Count > 1 && Conditions.IndexOf(condition) != Conditions.Count - 1;
            }

            // Invalidate all actions.
            foreach (var action in Actions)
            {
                action.Invalidate();
            }

            // Returns early because the cycle-start and plot-start check below needs a selected
            // point.
            if (SelectedEvaluationPoint == null)
            {
                AddError(Resources.InvalidEvaluationPointForConditions);
                return;
            }

            // Cannot use PRE_EXPERIMENT or POST_EXPERIMENT conditions at cycle_start and plot_start.
            if (SelectedEvaluationPoint.IsOnCycleStart() || SelectedEvaluationPoint.IsOnPlotStart())
            {
                // When HasNoConditions is set, the condition rows are ignored here, matching
                // CreateConditionStatement, which then saves an empty condition list.
                if (!HasNoConditions)
                {
                    if (Conditions.Any(condition =>
                    {
                        return condition.Variable is ConditionVariables.PreExperiment or
                                                     ConditionVariables.PostExperiment;
                    }))
                    {
                        AddError(Resources.InvalidEvaluationPointForConditions);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the window is shown.
        /// </summary>
        /// <param name="message">The screen change message.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public override async Task OnAppeared(ConditionalActionDesignerMessage message)
        {
            await base.OnAppeared(message);

            _dispatcher.Invoke(() =>
            {
                // The attachment is set before LoadStatement and Invalidate so the duplicate-name
                // check sees the attachment's existing statements.
                Attachment = message.Attachment;

                // If we are editing the statement.
                if (message.StatementToEdit != null)
                {
                    // Load the statement into the viewmodel.
                    LoadStatement(message.StatementToEdit);
                }

                Invalidate();
            });
        }

        /// <summary>
        /// Removes an error message.
        /// </summary>
        /// <param name="errorMessage">The error message to remove.</param>
        public void RemoveError(string errorMessage)
        {
            // An exact match is removed directly. Otherwise the message is treated as a format
            // template: formatting it with an empty argument leaves the fixed text, and every
            // stored error containing that text is removed. This is how InvalidCharError, added
            // once per bad character, is cleared in one call.
            if (_errors.Remove(errorMessage))
            {
                ErrorMessage = _errors.FirstOrDefault();
            }
            else
            {
                errorMessage = string.Format(errorMessage, string.Empty);
                var errors = _errors.Where(error => error.Contains(errorMessage)).ToList();
                errors.ForEach(error => _errors.Remove(error));
                ErrorMessage = _errors.FirstOrDefault();
            }
        }

        /// <summary>
        /// Both add commands are enabled only while Message is non-null.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAddAction))]
        private void AddAction()
        {
            Actions.Add(new ActionViewModel(this, _loggerFactory));
            // Revalidates so the new row is checked and the operator visibility of the previous
            // last row is updated.
            Invalidate();
        }

        [RelayCommand(CanExecute = nameof(CanAddCondition))]
        private void AddCondition()
        {
            Conditions.Add(new ConditionViewModel(this, _loggerFactory));
            Invalidate();
        }

        private bool CanAddAction()
        {
            return Message != null;
        }

        private bool CanAddCondition()
        {
            return Message != null;
        }

        private bool CanSelectOk()
        {
            // OkCommand re-queries this whenever Name or ErrorMessage changes, through the
            // NotifyCanExecuteChangedFor attributes on their fields.
            return !string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(ErrorMessage);
        }

        [RelayCommand]
        private Task Close()
        {
            return Message.TryHide(null);
        }

        private ActionViewModel CreateAction(ConditionalAction action)
        {
            return new ActionViewModel(this, action, _loggerFactory);
        }

        private ConditionViewModel CreateCondition(Condition condition)
        {
            return new ConditionViewModel(this, condition, _loggerFactory);
        }

        /// <summary>
        /// Creates the conditional action statement based on the UI.
        /// </summary>
        /// <returns>The conditional action statement.</returns>
        private ConditionalActionStatement CreateConditionStatement()
        {
            // Reads SelectedEvaluationPoint.Id, which is reached through Ok. Ok is enabled only
            // with no error, and a null evaluation point always records one.
            return new ConditionalActionStatement
            {
                Name = Name,
                EvaluationPoint = SelectedEvaluationPoint.Id,
                Conditions = HasNoConditions
                    ? []
                    : [.. Conditions.Select(viewModel => viewModel.GetCondition())],
                Actions = [.. Actions.Select(viewModel => viewModel.GetAction())],
                IsActive = IsActive
            };
        }

        private void InvalidateName()
        {
            // Removing the template clears every per-character instance from the last pass before
            // the name is checked again.
            RemoveError(Resources.InvalidCharError);
            if (string.IsNullOrEmpty(Name))
            {
                AddError(Resources.ConditionalActionNameRequired);
            }
            else
            {
                RemoveError(Resources.ConditionalActionNameRequired);

                // The join keeps each character of Name that is in the invalid set, once per
                // occurrence. For "a/b/", '/' matches twice, and AddError drops the repeat, so one
                // error is left.
                var chars = Path.GetInvalidPathChars().Union(Path.GetInvalidFileNameChars());
                Name.Join(chars, ch => ch, ch => ch, (ch, e) => ch)
                    .ForEach(ch => AddError(string.Format(Resources.InvalidCharError, ch)));
            }

            RemoveError(Resources.DuplicateNameError);

            // A matching name in the attachment is a duplicate. When editing, a match is allowed
            // only if it equals the edited statement's own name. The loop stops at the first
            // duplicate.
            if (Attachment != null)
            {
                foreach (var action in Attachment.ConditionalActions)
                {
                    if (Name == action.Name)
                    {
                        if (Message?.StatementToEdit == null)
                        {
                            AddError(Resources.DuplicateNameError);
                            break;
                        }
                        else
                        {
                            if(Message.StatementToEdit.Name != Name)
                            {
                                AddError(Resources.DuplicateNameError);
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void LoadStatement(ConditionalActionStatement statementToEdit)
        {
            // Setting Name and SelectedEvaluationPoint each trigger Invalidate before the rows are
            // replaced. OnAppeared's final Invalidate then checks the full loaded state.
            Name = statementToEdit.Name;
            IsActive = statementToEdit.IsActive;
            SelectedEvaluationPoint = statementToEdit.GetEvaluationPoint();

            Conditions.FirstOrDefault()?.RemoveErrors();

            Conditions.Clear();
            Actions.Clear();

            // A statement with null or empty Conditions loads as HasNoConditions, so the condition
            // list stays empty.
            if (statementToEdit.Conditions?.Count > 0)
            {
                Conditions.AddRange(statementToEdit.Conditions.Select(CreateCondition));
            }
            else
            {
                HasNoConditions = true;
            }

            if (statementToEdit.Actions != null)
            {
                Actions.AddRange(statementToEdit.Actions.Select(CreateAction));
            }
        }

        [RelayCommand(CanExecute = nameof(CanSelectOk))]
        private async Task Ok()
        {
            try
            {
                // The callback given to TryHide writes the built statement into the message's
                // ResultStatement. Exceptions from building or hiding are shown to the user
                // instead of being thrown on.
                await _dispatcher.Invoke(async () =>
                {
                    await Message.TryHide(m =>
                    {
                        m.ResultStatement = CreateConditionStatement();
                    });
                });
            }
            catch (Exception ex)
            {
                await UserNotification.ShowError(ex.Message, Resources.Failed_to_create_conditional_statement);
            }
        }

        /// <summary>
        /// Changing Name or ErrorMessage re-evaluates whether Ok can run.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OkCommand))] private string _errorMessage;
        [ObservableProperty] private IList<EvaluationPoint> _evaluationPoints;
        [ObservableProperty] private bool _hasNoConditions;
        [ObservableProperty] private bool _isActive = true;
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OkCommand))] private string _name;
        [ObservableProperty] private EvaluationPoint _selectedEvaluationPoint;

        /// <summary>
        /// Only these three properties revalidate. IsActive has no hook because no check reads it.
        /// </summary>
        partial void OnHasNoConditionsChanged(bool value)
        {
            Invalidate();
        }

        partial void OnNameChanged(string value)
        {
            Invalidate();
        }

        partial void OnSelectedEvaluationPointChanged(EvaluationPoint value)
        {
            Invalidate();
        }
    }
}
